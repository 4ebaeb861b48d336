using System.IO;

namespace PrideVex
{
    /// <summary>
    /// The signed-in account: its name and its picture, given as a URL or, where the service hands
    /// out the image itself, as a stream.
    /// </summary>
    public class UserInfoResult
    {
        public string Name;
        public string PictureUrl;
        public Stream PictureStream;
    }
}
