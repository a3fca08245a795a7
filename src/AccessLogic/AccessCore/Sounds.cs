using System;
using System.IO;
using System.Media;
using System.Threading;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// A sound file: one given by name, or the one of a door (column <c>soundFile</c> of <c>doors</c>).
    /// </summary>
    public class Sounds
    {
        private string _fileName = "";

        public Sounds()
        {
        }

        public Sounds(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Loads the door's sound file; false when the door has none.
        /// </summary>
        public bool LoadDoorSound(string idDoor)
        {
            object file = DataBase.Scalar("SELECT soundFile FROM doors WHERE idDoors = @id", "@id", idDoor);
            _fileName = file == null ? "" : file.ToString();
            return _fileName != "";
        }
    }

    /// <summary>
    /// Plays a sound file with System.Media, off the caller's thread; failures (no file, no
    /// sound device) are logged.
    /// </summary>
    public class SoundManager
    {
        private Sounds _sound;

        public SoundManager(Sounds sound)
        {
            _sound = sound;
        }

        /// <summary>
        /// Plays the sound's file from the directory.
        /// </summary>
        public void PlaySound(string directory)
        {
            string path = Path.Combine(directory, _sound.FileName);
            Thread player = new Thread(delegate()
            {
                try
                {
                    using (SoundPlayer sp = new SoundPlayer(path))
                    {
                        sp.Load();
                        // Mono plays to nothing, silently, where ALSA has no card.
                        if (Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/dev/snd"))
                            throw new IOException("no sound device (/dev/snd)");
                        sp.PlaySync();
                    }
                    AccessUtils.AccessUtils.Log.Debug("PlaySound: played " + path);
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("PlaySound: cannot play " + path, ex);
                }
            });
            player.IsBackground = true;
            player.Start();
        }
    }
}
