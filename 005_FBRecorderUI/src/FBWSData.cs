using System.Reflection;
using BBLogLibraryCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FBRecorderUI
{
    /// <summary>
    /// A message exchanged with the browser over the websocket. Type says which FBWSData* type
    /// the message is read into.
    /// </summary>
    public class FBWSDataBase
    {
        public FBWSDataType Type;
    }

    /// <summary>
    /// The recorder's state, sent in answer to a Status message.
    /// </summary>
    public class FBWSDataStatus : FBWSDataBase
    {
        public bool Recording;
        public bool Paused;
        public bool Busy;

        public FBWSDataStatus(bool rec, bool paused, bool busy)
        {
            Type = FBWSDataType.Status;
            Recording = rec;
            Paused = paused;
            Busy = busy;
        }
    }

    /// <summary>
    /// A page element's rectangle in screen pixels.
    /// </summary>
    public class FBWSDataRect
    {
        public double x;
        public double y;
        public double width;
        public double height;

        [JsonIgnore]
        public bool IsEmpty => width <= 0 || height <= 0;

        public override string ToString()
        {
            return $"{x},{y},{width},{height}";
        }
    }

    /// <summary>
    /// A page element to blur, named by its XPath. An empty rectangle removes its blur.
    /// </summary>
    public class FBWSDataBlurElement
    {
        public string XPath;
        public FBWSDataRect Rect;
    }

    public class FBWSDataBlurElements : FBWSDataBase
    {
        public FBWSDataBlurElement[] Items;
    }

    /// <summary>
    /// Starts recording the browser window at Rect.
    /// </summary>
    public class FBWSDataStartRecording : FBWSDataBase
    {
        public FBWSDataRect Rect;
    }

    public class FBWSDataFactory
    {
        /// <summary>
        /// Reads a JSON message into the type its Type names. Status, Close and StopRecording
        /// carry nothing else and are read as FBWSDataBase.
        /// </summary>
        public FBWSDataBase Create(string json)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            JObject obj = JObject.Parse(json);
            FBWSDataBase data;
            switch (obj["Type"].ToObject<FBWSDataType>())
            {
                case FBWSDataType.BlurElement:
                    data = obj.ToObject<FBWSDataBlurElements>();
                    break;
                case FBWSDataType.StartRecording:
                    data = obj.ToObject<FBWSDataStartRecording>();
                    break;
                default:
                    data = obj.ToObject<FBWSDataBase>();
                    break;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, type: {0}", data.Type);
            return data;
        }
    }
}
