using System.ComponentModel;

namespace FBRecorderUI
{
    /// <summary>
    /// One tile of the webcam effect list in the settings dialog. The item container binds its
    /// IsEnabled, which changes after the list is filled, so changes are announced.
    /// </summary>
    public class FBWebcamEffectItem : INotifyPropertyChanged
    {
        private bool isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public FBWebcamEffectKind Kind { get; set; }
        public string Label { get; set; }
        public string BackgroundImageSource { get; set; }
        public bool ShowClose { get; set; }

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set
            {
                if (this.isEnabled != value)
                {
                    this.isEnabled = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }
    }
}
