/*
 * Holds the text, background brush and icon path of a status line for binding. Write sets all
 * three in order. It maps each BackgroundColor value to a fixed RGB brush and each MessageIcon
 * value to a relative image path. Each private setter raises PropertyChanged so the bound view
 * refreshes.
 */
using BatterySimulatorController.ViewModel;
using System;
using System.Windows.Media;

namespace BatterySimulatorController
{
    public enum BackgroundColor
    {
        Green,
        Yellow,
        Red,
        Orange,
        Gray
    }
    public enum MessageIcon
    {
        Success,
        Warning,
        Error,
        Debug
    }
    public class StatusLine : ViewModelBase
    {

        private string message;
        private SolidColorBrush messageBackground;
        private string iconDirectory;

        /// <summary>
        /// Returns false instead of throwing if a step raises an exception. Earlier steps are not
        /// rolled back, so Message may already hold the new text while the colour and icon keep
        /// their old values.
        /// </summary>
        public bool Write(string message, BackgroundColor backgroundColor, MessageIcon messageIcon)
        {
            try
            {
                Message = message;
                SetBackgroundColor(backgroundColor);
                SetIcon(messageIcon);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The literal name passed to OnPropertyChanged must match the property name exactly, or
        /// bindings on Message will not update.
        /// </summary>
        public string Message { 
            get => message; 
            private set 
            {
                message = value;
                OnPropertyChanged("Message");
            } 
        }
        public SolidColorBrush MessageBackground 
        { 
            get => messageBackground; 
            private set 
            {
                messageBackground = value;
                OnPropertyChanged("MessageBackground");
            } 
        }
        public string IconDirectory 
        { 
            get => iconDirectory; 
            private set
            {
                iconDirectory = value;
                OnPropertyChanged("IconDirectory");
            } 
        }

        /// <summary>
        /// A value outside the five named members matches no case and leaves the previous brush in
        /// place. For example, Yellow uses FromArgb with alpha 255, which gives the same opaque
        /// brush as FromRgb(255, 215, 0).
        /// </summary>
        private void SetBackgroundColor(BackgroundColor backgroundColor)
        {
            try
            {
                switch (backgroundColor)
                {
                    case BackgroundColor.Green:
                        MessageBackground = new SolidColorBrush(Color.FromRgb(88, 165, 98));
                        break;
                    case BackgroundColor.Yellow:
                        MessageBackground = new SolidColorBrush(Color.FromArgb(255, 255, 215, 0));
                        break;
                    case BackgroundColor.Orange:
                        MessageBackground = new SolidColorBrush(Color.FromRgb(230, 115, 0));
                        break;
                    case BackgroundColor.Red:
                        MessageBackground = new SolidColorBrush(Color.FromRgb(234, 53, 21));
                        break;
                    case BackgroundColor.Gray:
                        MessageBackground = new SolidColorBrush(Color.FromRgb(194, 193, 190));
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Debug maps to search.png. The paths are relative strings that are resolved by whatever
        /// binds IconDirectory. An unmatched enum value keeps the previous icon.
        /// </summary>
        private void SetIcon(MessageIcon icon)
        {
            try
            {
                switch (icon)
                {
                    case MessageIcon.Success:
                        IconDirectory = "../Images/success.png";
                        break;
                    case MessageIcon.Warning:
                        IconDirectory = "../Images/warning.png";
                        break;
                    case MessageIcon.Error:
                        IconDirectory = "../Images/error.png";
                        break;
                    case MessageIcon.Debug:
                        IconDirectory = "../Images/search.png";
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
