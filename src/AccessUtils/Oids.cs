/*
 * Holds fixed GUID strings that name lookup rows, so code can compare a row's id with a meaning
 * instead of reading the lookup tables. Because they are const, C# copies each value into every
 * assembly that uses it at build time. Changing one therefore means rebuilding those callers, and
 * a changed value no longer matches the database row it keys. As strings, they match only text of
 * the same letter case under ordinal comparison. The names run in ordinal order, with capitals
 * before lowercase letters.
 */
namespace AccessUtils
{
    /// <summary>
    /// Identifiers (GUIDs) of the lookup rows that the code refers to by meaning: command types,
    /// device types, movement types and directions, relays and default entities.
    /// </summary>
    public static class Oids
    {
        /// <summary>
        /// Names with no category word after oid, such as oidCardProfile, oidCity, oidCountry and
        /// oidDepartment, each key one default entity rather than a member of a type list.
        /// </summary>
        public const string oidCardProfile = "5da760e2-408d-5390-a3f7-79dc1e14c4a9";
        public const string oidCity = "fa401ca4-7bb0-57ea-a698-e0ae4771fc59";
        /// <summary>
        /// Device command types run from oidCommandsConnect to oidCommandsSetUserSchedule and fit
        /// the idCommandsDevicesType argument of AllAuxTables.CreateCommand and GetCommands. None
        /// of them is empty, so passing one never falls into GetCommands' any-type case, where ""
        /// matches every type.
        /// </summary>
        public const string oidCommandsConnect = "7db93e5f-56ed-5a7c-905a-17256a65c8a5";
        public const string oidCommandsDeleteAdministrators = "c933a419-83eb-54d1-b0df-d0bcff557cd3";
        public const string oidCommandsDeleteEvents = "5168dba1-e423-580d-9536-d423a3bf72a4";
        public const string oidCommandsDeleteMovements = "9951504f-e313-5ec6-81a8-8370614c6d36";
        public const string oidCommandsDeleteMulticard = "ac47a719-9348-5600-bdd6-71adb2bb7ae5";
        public const string oidCommandsDeleteUsers = "227d7893-94a5-5772-a885-9b7cf93d1cc4";
        public const string oidCommandsDisconnect = "c966667a-e56e-5bd0-a66c-2f8a2bfa9c84";
        public const string oidCommandsEnrollUsers = "35c96e44-f541-5d20-b200-36ca11cfe66b";
        public const string oidCommandsGetMovements = "47eca975-4e4c-5799-8e01-e8a05e3bb91d";
        public const string oidCommandsGetStatus = "f7436fa8-72b9-5d18-980f-6c309f1bbd11";
        public const string oidCommandsGetUsers = "b0c82b39-d0f2-57a0-8b05-7abbb9194b32";
        public const string oidCommandsGrantAccess = "3595c51d-b31f-598f-bb67-391c78ad1470";
        public const string oidCommandsReadCard = "eefbe7bd-6ac6-5b73-a76c-29ce0ae7d97a";
        public const string oidCommandsReadConfig = "236c52e1-aadb-5139-bb66-b32076b1d0ca";
        public const string oidCommandsReadSystemInfo = "31599a10-6078-58e9-900b-2757da537917";
        public const string oidCommandsRestart = "5cf12211-78a5-520a-a2dc-47bf337a47d9";
        public const string oidCommandsSendUser = "31915de1-b94c-5580-b130-ef2d764553cb";
        public const string oidCommandsSetAccessTime = "361d5b3b-1083-537f-b70d-694c51d8dcef";
        public const string oidCommandsSetClockTime = "b16ee3f2-65a6-57d3-9a5b-ae076e1b762d";
        public const string oidCommandsSetDeviceSchedule = "ffd940d1-5443-5bdb-b85d-d9357807c4bf";
        public const string oidCommandsSetEvents = "9106e4e1-d4f3-5008-9cfb-4ca1366e9d96";
        public const string oidCommandsSetInbioData = "1bdbfaab-b5f1-5cbd-af16-ff186cc62db5";
        public const string oidCommandsSetMulticard = "dbed8e46-f268-503d-8b06-e7dc857bfed6";
        public const string oidCommandsSetParameters = "feb76cb7-1429-5bd7-badc-cc4872be9737";
        public const string oidCommandsSetSchedule = "62609f30-726d-5f88-bfee-3a5e985172f0";
        public const string oidCommandsSetSystemInfo = "3ba369f2-b9b5-5ccb-80f8-6be8fa70ffa5";
        public const string oidCommandsSetUserSchedule = "b0320bc6-de1b-57c6-a4f0-28d3665003c4";
        public const string oidCountry = "627adb79-84de-5bd6-ba66-ba207a92b078";
        public const string oidDepartment = "8e2e7d46-e4fa-5c9d-8999-6863f5e43859";
        public const string oidDevices = "455e3873-5912-5a14-b396-23ed89e012a0";
        public const string oidDevicesType = "32cb573e-7808-5de2-a76a-cf4feca37a95";
        /// <summary>
        /// Device types by model. Several families have more than one key (Anviz, Kimaldi, Suprema,
        /// ZK). A test against one key does not match another key of the same family, so a check
        /// meant for a whole family must list each key.
        /// </summary>
        public const string oidDevicesTypeAnviz = "666030d6-39d9-583f-ab60-2980b94d74a2";
        public const string oidDevicesTypeAnvizT50 = "c17882d3-09e1-5477-b97e-10e37578d683";
        public const string oidDevicesTypeAnvizUSB = "539870ae-f7cc-5fdd-b3bc-7f01813f6826";
        public const string oidDevicesTypeGPRS = "0f051b00-7d1b-5e17-80ec-cf945244f1fe";
        public const string oidDevicesTypeIngecom = "d1c4d0fd-dd8e-5c24-9078-344887ce7fe4";
        /// <summary>
        /// Kimaldi and KimaldiBiomax2 are separate keys. AccessTrack.validateExternal concerns
        /// cards read by Kimaldi readers, so a device-type check that should cover both models must
        /// test both.
        /// </summary>
        public const string oidDevicesTypeKimaldi = "86ee77e1-ac06-5c21-bd6a-bd35fae2639f";
        public const string oidDevicesTypeKimaldiBiomax2 = "fc798247-8b55-5671-8fad-d9eccf20b98d";
        public const string oidDevicesTypeMarkTraceNew = "f8528fc8-9ad7-5693-b5ab-5ad077fd600f";
        public const string oidDevicesTypePromagUSB = "27c58dc4-fd14-5b4f-ada6-386fab399698";
        public const string oidDevicesTypeSuprema2 = "4dc28f87-343b-51b5-a56e-0fefecb0208e";
        public const string oidDevicesTypeSupremaBioEntry = "2862bbea-6e0a-55f1-b637-7309b062ed9a";
        public const string oidDevicesTypeSupremaBioEntryW = "ac67384a-f48d-5b07-b4b4-c563e63cf72b";
        public const string oidDevicesTypeSupremaBiolite = "a491eb6c-6155-5827-b357-61e2ff1d3c2c";
        public const string oidDevicesTypeSupremaBiostation = "a5882cab-f0ab-5b2a-8ae8-e033f6944ff8";
        public const string oidDevicesTypeSupremaBiostation2 = "991b92fc-5f9f-5fab-b424-a0299a50ed0e";
        public const string oidDevicesTypeSupremaDStation = "1a0235a6-7e7a-56b9-8364-f1a02fc30c10";
        public const string oidDevicesTypeSupremaFacestation = "005d046f-19c3-5683-a257-f4c45fae978c";
        public const string oidDevicesTypeSupremaUSB = "921feeb0-a681-57da-97a1-3d1977778f9b";
        public const string oidDevicesTypeSupremaXPass = "9c78a08d-662e-58d4-81f9-5d53f6508ca7";
        public const string oidDevicesTypeSupremaXPassSlim = "28ab3d5d-f049-5f28-8380-0c53f4734bfb";
        public const string oidDevicesTypeSupremaXStation = "2fce68d4-65c4-5471-aea7-eaa02c438ff0";
        public const string oidDevicesTypeT53 = "b80def0c-c5a9-571a-8ddc-0da677b652b7";
        public const string oidDevicesTypeT58 = "9437cf55-912c-5b85-800f-c1cb8d05d3ea";
        public const string oidDevicesTypeTA50 = "76854c21-a243-5616-9c57-b6ddd84dcee5";
        public const string oidDevicesTypeTimeTrackMobile = "8c5fcb0b-664f-5f16-8782-337089f8dcd1";
        public const string oidDevicesTypeZKBio = "7edc0f49-96b8-50b1-aa0f-e145779d435c";
        public const string oidDevicesTypeZKBioRFID = "34d97dd6-6a8d-513a-926e-77caf2221bd2";
        public const string oidDevicesTypeZKC3 = "03e65c0f-009c-5ae4-a4bf-d4292cd8864d";
        public const string oidDevicesTypeZKInbio = "2bbfd6b7-9868-5f58-a83e-be262d887995";
        public const string oidDevicesTypeZKRFID = "8c73b4e3-adb2-54b5-86a6-e1784a330d8c";
        /// <summary>
        /// ZKUSBv10 sorts before ZKUSBv9, and ZKWorkCode before ZKiClock, because ordinal order
        /// compares character by character: '1' comes before '9' and capitals come before
        /// lowercase.
        /// </summary>
        public const string oidDevicesTypeZKUSBv10 = "6af2102d-4321-5e9f-8fc9-ce9d24a4f9ee";
        public const string oidDevicesTypeZKUSBv9 = "962d253a-70ef-56a3-837e-60ba0bd8bf8d";
        public const string oidDevicesTypeZKWorkCode = "36cc12bd-0258-5e5d-aeff-3c809e5d23ca";
        public const string oidDevicesTypeZKiClock = "d5d2a8bd-1bc0-545d-891d-7fef1519690d";
        public const string oidDevicesTypeZKiFace = "acc398f4-e57b-5553-83ee-5d49ad1881d6";
        public const string oidDocuments = "3d39966a-2645-5fdd-8b8a-c566048b12ed";
        /// <summary>
        /// Door movement types (Entry, EntryExit, Exit) are a different set from the movement
        /// directions below. oidDoorMovimentTypeEntry and oidMovimentsDirectionEntry hold different
        /// values, so a door's type cannot be compared directly with a movement's direction.
        /// </summary>
        public const string oidDoorMovimentTypeEntry = "782fa807-6e01-5c66-9f62-9d2cb35ac26c";
        public const string oidDoorMovimentTypeEntryExit = "441c4f74-cce3-5c62-a5ec-384d529834a7";
        public const string oidDoorMovimentTypeExit = "67ca1caf-7d83-53e9-9a31-fbb28283adcb";
        public const string oidDoors = "30e7d3fa-9c4f-5fc7-b5fb-39cc5cab35f8";
        public const string oidEmployee = "e715a3b4-c93a-52fb-aa07-8d4a24f9d5e7";
        public const string oidFingerPrintTypeAnviz = "383544b7-ea4b-5b7c-a44e-1c2c3a5ddfaa";
        public const string oidFingerPrintTypeSuprema = "072928f9-3ab7-54bf-9019-c030f9f6fe85";
        public const string oidFingerPrintTypeZK = "2113579d-03af-5520-92a8-4375981fa566";
        public const string oidMovimentsDirectionEntry = "9e2bd17b-a423-48be-b412-8d1b898cd3df";
        public const string oidMovimentsDirectionExit = "d4a7affe-5bb3-421f-a164-9165291a737f";
        /// <summary>
        /// Movement types mix access results (granted, denied) with work, break and extra-hours
        /// entries and exits. Each is a separate key, so a test for AccessGranted matches none of
        /// the work types.
        /// </summary>
        public const string oidMovimentsTypeAccessDenied = "85e640fc-bfd5-5e6d-8a08-0feaab082fef";
        public const string oidMovimentsTypeAccessGranted = "36fed3ea-aede-4fa4-b826-b2e647d372b4";
        public const string oidMovimentsTypeEntryAfterBreak = "46439598-0475-54aa-8a6e-6092f72c7d82";
        public const string oidMovimentsTypeEntryExtraHours = "4d9da58e-c835-5eb3-8e6d-b456133f912b";
        public const string oidMovimentsTypeEntryWork = "6a93303f-15b8-51ec-8976-5316f7d698b8";
        public const string oidMovimentsTypeExitExtraHours = "7381c0f2-73f9-52dc-bd31-77ad4b94d3a1";
        public const string oidMovimentsTypeExitForBreak = "009fcb8e-47e0-53a1-90bf-10f91cd520c9";
        public const string oidMovimentsTypeExitWork = "94b5cb73-6b87-5c78-a4d0-421c0fbc5db6";
        public const string oidNationality = "410b6c4a-0f1a-504c-831e-831cbcbca246";
        /// <summary>
        /// The relay digit appears only in the name, so turning a relay number into its key needs
        /// an explicit mapping to oidRelay1 through oidRelay4.
        /// </summary>
        public const string oidRelay1 = "de1e3a4f-659e-5328-8613-c349bfbd5e53";
        public const string oidRelay2 = "f4e2356e-353a-52cb-babe-cbf6725db367";
        public const string oidRelay3 = "dd392f1f-8902-57c0-9589-ea0b504fffbf";
        public const string oidRelay4 = "112f429f-c696-56bf-8ad7-e01dac42b969";
        /// <summary>
        /// A value for the idSystemAuditType argument of AccessTrack.addSystemAudit, which stores
        /// it as the audit row's type.
        /// </summary>
        public const string oidSystemAuditTypeAction = "11d2cc51-affe-5752-8fc6-f5fa67b565ea";
        /// <summary>
        /// AccessTrack.LoggedUser starts with this as IdUser, so it is the user AccessTrack.Users
        /// reports until a caller sets another id.
        /// </summary>
        public const string oidUsers = "ecad4b3f-b7e2-5a5c-be2b-c9b4b8d451cd";
        public const string oidVisitors = "83c3c520-daf3-5100-89c5-8459dd744b40";
    }
}
