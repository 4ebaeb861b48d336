namespace FBEditorCore
{
    /// <summary>
    /// One subtitle: its text and the seconds of the video it is shown from and to.
    /// </summary>
    public class SRTItemSimple
    {
        public double Start;
        public double End;
        public string Text;
    }
}
