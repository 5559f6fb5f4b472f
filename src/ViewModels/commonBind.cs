using System.ComponentModel;

namespace Attendance.Mobile.ViewModels
{
    /// <summary>
    /// Whether a page is busy; the busy overlay binds isRunning.
    /// </summary>
    public class commonBind : INotifyPropertyChanged
    {
        bool _isRunning;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool isRunning
        {
            get { return _isRunning; }
            set
            {
                _isRunning = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(isRunning)));
            }
        }
    }
}
