namespace AccessTrackControlManager
{
    /// <summary>
    /// Commands a client application sends in a CommandMessage_CS. It sits in this namespace
    /// because the files that use it also import System.Data (System.Data.CommandType).
    /// </summary>
    public enum CommandType
    {
        GET_MOVIMENTS_OFFLINE,
        DELETE_ADMIN,
        DELETE_USERS,
        START_ENROLL,
        READ_CARD,
        GET_USERS,
        GET_ONLINE_MOVIMENTS,
        CONNECT_DEVICE,
        DISCONNECT_DEVICE,
        RELEASE_ALL_DEVICES,
        GRANT_ACCESS,
        READ_STATUS,
        SET_ACCESS_TIME,
        SET_DEVICE_TIME,
        DELETE_MOVIMENTS,
        SET_DEVICE_TIMEZONE,
        SET_USERS_TIMEZONE,
        SET_DEVICE_TIMEZONE_ID,
        SET_INBIO_PARAMETERS,
        SET_USER_INFO_CONFIG,
        SET_INBIO_EVENTS,
        DELETE_INBIO_EVENTS,
        SET_INBIO_MULTI_CARD,
        DELETE_INBIO_MULTI_CARD,
        READ_SYSINFO,
        READ_SYSCONFIG,
        SET_SYSINFO
    }
}
