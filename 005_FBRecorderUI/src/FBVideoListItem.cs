/*
 * Holds one recorded video's data for a WPF list row: a plain record reference plus display text
 * kept in dependency properties, so bindings refresh whenever a caller sets a string or the New
 * flag. The thumbnail path is not stored but is read from the record each time it is asked for.
 */
using System.Windows;
using FBUtils;

namespace FBRecorderUI
{
    /// <summary>
    /// Deriving from DependencyObject lets GetValue/SetValue back each property, and it ties each
    /// instance to the thread that created it, so setters must run on that thread.
    /// </summary>
    public class FBVideoListItem : DependencyObject
    {
        #region Props

        /// <summary>
        /// Plain auto-property with no change notification, so setting it does not update anything
        /// already bound to ThumbSource.
        /// </summary>
        public FBRecordInfo RecordInfo { get; set; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        /// <summary>
        /// Registered with no metadata, so the default is null; each registration name matches its
        /// wrapper property so bindings by name resolve to it.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(FBVideoListItem));

        public bool New
        {
            get { return (bool)GetValue(NewProperty); }
            set { SetValue(NewProperty, value); }
        }
        /// <summary>
        /// With no metadata the default is false until a caller sets it.
        /// </summary>
        public static readonly DependencyProperty NewProperty =
            DependencyProperty.Register("New", typeof(bool), typeof(FBVideoListItem));

        public string InfoStr
        {
            get { return (string)GetValue(InfoStrProperty); }
            set { SetValue(InfoStrProperty, value); }
        }
        public static readonly DependencyProperty InfoStrProperty =
            DependencyProperty.Register("InfoStr", typeof(string), typeof(FBVideoListItem));

        public string DateStr
        {
            get { return (string)GetValue(DateStrProperty); }
            set { SetValue(DateStrProperty, value); }
        }
        public static readonly DependencyProperty DateStrProperty =
            DependencyProperty.Register("DateStr", typeof(string), typeof(FBVideoListItem));

        public string DurationStr
        {
            get { return (string)GetValue(DurationStrProperty); }
            set { SetValue(DurationStrProperty, value); }
        }
        public static readonly DependencyProperty DurationStrProperty =
            DependencyProperty.Register("DurationStr", typeof(string), typeof(FBVideoListItem));

        public string DimensionsStr
        {
            get { return (string)GetValue(DimensionsStrProperty); }
            set { SetValue(DimensionsStrProperty, value); }
        }
        public static readonly DependencyProperty DimensionsStrProperty =
            DependencyProperty.Register("DimensionsStr", typeof(string), typeof(FBVideoListItem));

        public string SizeStr
        {
            get { return (string)GetValue(SizeStrProperty); }
            set { SetValue(SizeStrProperty, value); }
        }
        public static readonly DependencyProperty SizeStrProperty =
            DependencyProperty.Register("SizeStr", typeof(string), typeof(FBVideoListItem));

        public string FpsStr
        {
            get { return (string)GetValue(FpsStrProperty); }
            set { SetValue(FpsStrProperty, value); }
        }
        public static readonly DependencyProperty FpsStrProperty =
            DependencyProperty.Register("FpsStr", typeof(string), typeof(FBVideoListItem));

        /// <summary>
        /// Read-only and computed on every get: it returns null while RecordInfo is unset, and
        /// otherwise whatever the record's GetThumbImageSource returns.
        /// </summary>
        public string ThumbSource
        {
            get
            {
                if (RecordInfo != null)
                {
                    return RecordInfo.GetThumbImageSource();
                }
                return null;

            }
        }
        #endregion
    }

}
