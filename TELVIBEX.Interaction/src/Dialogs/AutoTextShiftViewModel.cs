/*
 * Bindable row for one shift. Each setter stores its value and raises a change notification.
 * StartTime is not stored but derived from Hour and Minute.
 */
using System;
using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Dialogs
{

    public class AutoTextShiftViewModel : BaseObject
    {
        private int _index;
        private string _name;
        private int _hour;
        private int _minute;
        private string _code;

        public int Index
        {
            get { return _index; }
            set { _index = value; RaisePropertyChanged(nameof(Index)); }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; RaisePropertyChanged(nameof(Name)); }
        }

        public int Hour
        {
            get { return _hour; }
            set { _hour = value; RaisePropertyChanged(nameof(Hour)); }
        }

        public int Minute
        {
            get { return _minute; }
            set { _minute = value; RaisePropertyChanged(nameof(Minute)); }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; RaisePropertyChanged(nameof(Code)); }
        }

        public TimeSpan StartTime
        {
            // Seconds are always zero here.
            get => new TimeSpan(Hour, Minute, 0);
            // Keeps only the hours and minutes components, so 1.02:30:45 sets Hour 2 and Minute
            // 30. Notifications are raised for Hour and Minute, not for StartTime.
            set
            {
                Hour = value.Hours;
                Minute = value.Minutes;
            }
        }
    }
}
