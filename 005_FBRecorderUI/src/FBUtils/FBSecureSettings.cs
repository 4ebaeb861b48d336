using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils
{
    /// <summary>
    /// Access and refresh tokens of a cloud account; fields, as the upload dialogs pass them by ref.
    /// </summary>
    public class FBAuthToken
    {
        public string Access;
        public string Refresh;
    }

    /// <summary>
    /// The cloud tokens, stored encrypted with a key made from the given text (the hardware id),
    /// so the file opens only on the computer that wrote it.
    /// </summary>
    public class FBSecureSettings
    {
        /// <summary>
        /// False when a stored file exists but could not be read, so Save(true) leaves it alone.
        /// </summary>
        bool loaded = true;

        const string FileName = "FBSecureSettings.dat";

        public FBAuthToken DropboxAuth;
        public FBAuthToken GoogleDriveAuth;
        public FBAuthToken GoogleYoutubeAuth;
        public FBAuthToken MicrosoftAuth;

        static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            aes.IV = new byte[16];
            return aes;
        }

        public static FBSecureSettings Load(string key)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBSecureSettings settings = null;
            string path = FBSettings.GetPath(FileName);

            try
            {
                if (File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    using (var aes = CreateAes(key))
                    using (var decryptor = aes.CreateDecryptor())
                        settings = JsonConvert.DeserializeObject<FBSecureSettings>(Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length)));
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                settings = new FBSecureSettings { loaded = false };
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return settings ?? new FBSecureSettings();
        }

        /// <summary>
        /// Writes the file. With checkLoad, a stored file that Load could not read is kept.
        /// </summary>
        public void Save(string key, bool checkLoad = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, checkLoad: {0}", checkLoad);

            if (checkLoad && !loaded)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not loaded");
                return;
            }

            string path = FBSettings.GetPath(FileName);

            try
            {
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
                using (var aes = CreateAes(key))
                using (var encryptor = aes.CreateEncryptor())
                    data = encryptor.TransformFinalBlock(data, 0, data.Length);

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
