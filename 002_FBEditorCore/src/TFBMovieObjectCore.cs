namespace FBEditorCore
{
    /// <summary>
    /// An object laid over the edited movie, such as a subtitle image: its top-down BGRA pixels
    /// and the seconds from the start of the saved part it is shown from and to.
    /// </summary>
    public class TFBMovieObjectCore
    {
        public TFBMovieObjectType ObjectType;
        public double Start;
        public double End;
        public int Width;
        public int Height;
        public byte[] BGRA;
    }
}
