// Stand-in for the sign-in and storage servers of the cloud services behind GoogleClient,
// DropboxClient and MicrosoftClient (YouTube, Google Drive, Dropbox, OneDrive); nothing goes over
// the network. Everything lives under %LOCALAPPDATA%\PrideVex\CloudStandIn\:
//   <Google|Dropbox|Microsoft>\tokens.txt  one signed-in account a line: refresh token, access
//                                          token, access token's issue time (ticks), account
//                                          name, scopes;
//   <YouTube|GoogleDrive|Dropbox|OneDrive>\<id>_<name>  the uploaded copies, with <copy>.txt
//                                          holding the title, description and privacy given;
//   <service>\<account>.png               the account picture.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PrideVex.Social
{
    internal static class CloudStandIn
    {
        const int ChunkSize = 1024 * 1024;
        static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        static readonly object tokensLock = new object();

        public static string GetFolder(string service)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrideVex", "CloudStandIn", service);
        }

        static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// The sign-in page's address: a page in the service's folder, with the client id, the
        /// scopes and the time of the request in its query.
        /// </summary>
        public static AuthInBrowserData CreateAuthData(string service, string clientId, string[] scopes)
        {
            string page = new Uri(Path.Combine(GetFolder(service), "signin.html")).AbsoluteUri;
            return new AuthInBrowserData { url = page + "?client_id=" + Uri.EscapeDataString(clientId) + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopes)) + "&state=" + DateTime.UtcNow.Ticks };
        }

        /// <summary>
        /// The code the sign-in page hands out for this request.
        /// </summary>
        public static string GetAuthCode(AuthInBrowserData authData)
        {
            return Hash(authData.url).Substring(0, 12);
        }

        /// <summary>
        /// Writes the sign-in page that shows the code for this request, and gives its path.
        /// </summary>
        public static string WriteSignInPage(string service, AuthInBrowserData authData)
        {
            string page = Path.Combine(GetFolder(service), "signin.html");
            Directory.CreateDirectory(GetFolder(service));
            File.WriteAllText(page, "<html><body><p>Sign-in code: " + GetAuthCode(authData) + "</p></body></html>");
            return page;
        }

        static string GetScopes(AuthInBrowserData authData)
        {
            string query = authData.url.Substring(authData.url.IndexOf('?') + 1);
            string scope = query.Split('&').First(p => p.StartsWith("scope=")).Substring("scope=".Length);
            return Uri.UnescapeDataString(scope);
        }

        static List<string[]> ReadTokens(string service)
        {
            string file = Path.Combine(GetFolder(service), "tokens.txt");
            if (!File.Exists(file))
                return new List<string[]>();
            return File.ReadAllLines(file).Select(l => l.Split('\t')).ToList();
        }

        static void WriteTokens(string service, List<string[]> records)
        {
            Directory.CreateDirectory(GetFolder(service));
            File.WriteAllLines(Path.Combine(GetFolder(service), "tokens.txt"), records.Select(r => string.Join("\t", r)));
        }

        static string[] FindRecord(string service, string token)
        {
            lock (tokensLock)
                return ReadTokens(service).FirstOrDefault(r => r[0] == token || r[1] == token);
        }

        /// <summary>
        /// Signs the local user in: a refresh token made from the client, the code and the time,
        /// and an access token made from that; both remembered until revoked.
        /// </summary>
        public static RefreshTokenResult SignIn(string service, string clientId, string clientSecret, AuthInBrowserData authData, string code)
        {
            long now = DateTime.UtcNow.Ticks;
            string refresh = "r" + Hash(service + clientId + clientSecret + code + now);
            string access = "a" + Hash(refresh + now);
            lock (tokensLock)
            {
                var records = ReadTokens(service);
                records.Add(new[] { refresh, access, now.ToString(), Environment.UserName, GetScopes(authData) });
                WriteTokens(service, records);
            }
            return new RefreshTokenResult { AccessToken = access, RefreshToken = refresh };
        }

        /// <summary>
        /// True for an access token this service issued, has not revoked and that is less than an
        /// hour old.
        /// </summary>
        public static bool IsAccessTokenValid(string service, string access)
        {
            string[] record = FindRecord(service, access);
            return record != null && record[1] == access && DateTime.UtcNow.Ticks - long.Parse(record[2]) < AccessTokenLifetime.Ticks;
        }

        /// <summary>
        /// A new access token for the account that token (its refresh token, or an old access
        /// token) belongs to; null for a token the service does not know.
        /// </summary>
        public static RefreshTokenResult RenewAccessToken(string service, string token)
        {
            lock (tokensLock)
            {
                var records = ReadTokens(service);
                string[] record = records.FirstOrDefault(r => r[0] == token || r[1] == token);
                if (record == null)
                    return null;
                long now = DateTime.UtcNow.Ticks;
                record[1] = "a" + Hash(record[0] + now);
                record[2] = now.ToString();
                WriteTokens(service, records);
                return new RefreshTokenResult { AccessToken = record[1], RefreshToken = record[0] };
            }
        }

        /// <summary>
        /// The access token's state, renewing it through the refresh token when it has expired;
        /// null when the service knows neither token.
        /// </summary>
        public static GetAccessTokenStateResult GetAccessTokenState(string service, ref string refreshToken, ref string accessToken)
        {
            if (!IsAccessTokenValid(service, accessToken))
            {
                RefreshTokenResult renewed = RenewAccessToken(service, refreshToken);
                if (renewed == null)
                    return null;
                accessToken = renewed.AccessToken;
            }
            var result = new GetAccessTokenStateResult { Result = true };
            result.Scopes.AddRange(FindRecord(service, accessToken)[4].Split(' '));
            return result;
        }

        public static bool HasScope(string service, string accessToken, string scope)
        {
            string[] record = FindRecord(service, accessToken);
            return record != null && record[4].Split(' ').Contains(scope);
        }

        /// <summary>
        /// The account the token belongs to: its name and a picture in a colour made from the
        /// name, written beside the tokens once; null for an unknown token.
        /// </summary>
        public static UserInfoResult GetUserInfo(string service, string token)
        {
            string[] record = FindRecord(service, token);
            if (record == null)
                return null;
            string account = record[3];
            string picture = Path.Combine(GetFolder(service), account + ".png");
            if (!File.Exists(picture))
            {
                using (var bitmap = new Bitmap(64, 64))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        graphics.Clear(Color.FromArgb(Convert.ToInt32(Hash(account).Substring(0, 6), 16) | unchecked((int)0xFF000000)));
                    bitmap.Save(picture, ImageFormat.Png);
                }
            }
            return new UserInfoResult { Name = account, PictureUrl = new Uri(picture).AbsoluteUri };
        }

        /// <summary>
        /// Forgets the account of either token.
        /// </summary>
        public static bool Revoke(string service, string refreshToken, string accessToken)
        {
            lock (tokensLock)
            {
                var records = ReadTokens(service);
                int removed = records.RemoveAll(r => r[0] == refreshToken || r[1] == accessToken);
                WriteTokens(service, records);
                return removed > 0;
            }
        }

        /// <summary>
        /// A new upload into the service's folder, named by an id made from the name and the time.
        /// </summary>
        public static VideoUploadSession InitUpload(string service, string name)
        {
            string folder = GetFolder(service);
            Directory.CreateDirectory(folder);
            string id = Hash(service + name + DateTime.UtcNow.Ticks).Substring(0, 11);
            return new VideoUploadSession { State = VideoSessionState.Uploading, VideoId = id, UploadUrl = new Uri(Path.Combine(folder, id + "_" + name)).AbsoluteUri };
        }

        /// <summary>
        /// Copies the next chunk of the file from StartOffset into the copy and advances
        /// StartOffset; after the last chunk the state becomes lastState. A failed write is a
        /// connection error and leaves the session as it was; a cancelled token copies nothing.
        /// </summary>
        public static VideoUploadSession UploadChunk(VideoUploadSession session, string path, VideoSessionState lastState, out bool connectionError, CancellationToken cancellationToken)
        {
            connectionError = false;
            if (cancellationToken.IsCancellationRequested)
                return session;
            try
            {
                using (var source = File.OpenRead(path))
                using (var copy = new FileStream(new Uri(session.UploadUrl).LocalPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    var buffer = new byte[ChunkSize];
                    source.Seek(session.StartOffset, SeekOrigin.Begin);
                    int read = source.Read(buffer, 0, buffer.Length);
                    copy.Seek(session.StartOffset, SeekOrigin.Begin);
                    copy.Write(buffer, 0, read);
                    copy.SetLength(session.StartOffset + read);
                    session.StartOffset += read;
                    if (session.StartOffset >= source.Length)
                        session.State = lastState;
                }
            }
            catch (IOException)
            {
                connectionError = true;
            }
            return session;
        }

        /// <summary>
        /// Records the title, description and privacy beside the copy; false when the copy is
        /// missing.
        /// </summary>
        public static bool FinishUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy)
        {
            string copy = new Uri(session.UploadUrl).LocalPath;
            if (!File.Exists(copy))
                return false;
            File.WriteAllLines(copy + ".txt", new[] { "Title: " + title, "Description: " + description, "Privacy: " + privacy });
            session.State = VideoSessionState.Completed;
            return true;
        }

        public static void CancelUpload(VideoUploadSession session)
        {
            File.Delete(new Uri(session.UploadUrl).LocalPath);
        }
    }
}
