/*
 * Mirrors eight digital pin directions and eight pin values for binding. Each property keeps its
 * own field and also a slot in one of two arrays. Any change notifies the view, updates the
 * matching slot (property number minus one), then sends all eight values and all eight directions
 * in one frame. The handler is used with a null-conditional call, so with a null handler local
 * state still changes but nothing is sent.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BatterySimulator.Communication;

namespace BatterySimulatorController.ViewModel
{
    public class DioViewModel : ViewModelBase
    {
        private CommunicationHandler _communicationHandler;

        /// <summary>
        /// The ref argument is copied into the field, so reassigning the caller's variable later
        /// has no effect here.
        /// </summary>
        public DioViewModel(ref CommunicationHandler communicationHandler)
        {
            _communicationHandler = communicationHandler;
        }

        /// <summary>
        /// Both arrays start all false, which matches the default of the bool fields. They always
        /// hold the full state sent with each frame.
        /// </summary>
        private bool[] dioDirections = new bool[8];
        private bool[] dioValues = new bool[8];

        /// <summary>
        /// These fields back the bound properties and agree with the arrays only because every
        /// setter writes both.
        /// </summary>
        private bool dioDirection1;
        private bool dioDirection2;
        private bool dioDirection3;
        private bool dioDirection4;
        private bool dioDirection5;
        private bool dioDirection6;
        private bool dioDirection7;
        private bool dioDirection8;

        private bool dioValue1;
        private bool dioValue2;
        private bool dioValue3;
        private bool dioValue4;
        private bool dioValue5;
        private bool dioValue6;
        private bool dioValue7;
        private bool dioValue8;

        public bool DioDirection1
        {
            get => dioDirection1;
            set
            {
                if (dioDirection1 != value)
                {
                    dioDirection1 = value;
                    OnPropertyChanged(nameof(DioDirection1));

                    dioDirections[0] = value;
                    // ToArray hands the frame new copies, so later edits to the arrays do not
                    // alter what was passed. Values go first and directions second.
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection2
        {
            get => dioDirection2;
            set
            {
                if (dioDirection2 != value)
                {
                    dioDirection2 = value;
                    OnPropertyChanged(nameof(DioDirection2));

                    // Going from all false to true here sends directions {false, true, false,
                    // false, false, false, false, false} with the values unchanged.
                    dioDirections[1] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection3
        {
            get => dioDirection3;
            set
            {
                if (dioDirection3 != value)
                {
                    dioDirection3 = value;
                    OnPropertyChanged(nameof(DioDirection3));

                    // Slot 2 holds pin 3; the other seven directions are resent as they stand.
                    dioDirections[2] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection4
        {
            get => dioDirection4;
            set
            {
                if (dioDirection4 != value)
                {
                    dioDirection4 = value;
                    OnPropertyChanged(nameof(DioDirection4));

                    // A direction change also resends every value, so the frame always carries the
                    // complete state.
                    dioDirections[3] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection5
        {
            get => dioDirection5;
            set
            {
                if (dioDirection5 != value)
                {
                    dioDirection5 = value;
                    OnPropertyChanged(nameof(DioDirection5));

                    // Slot 4 holds pin 5; writing the slot before sending puts the new direction
                    // in this frame.
                    dioDirections[4] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection6
        {
            get => dioDirection6;
            set
            {
                if (dioDirection6 != value)
                {
                    dioDirection6 = value;
                    OnPropertyChanged(nameof(DioDirection6));

                    // Slot 5 holds pin 6; the property field and the slot change together.
                    dioDirections[5] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection7
        {
            get => dioDirection7;
            set
            {
                if (dioDirection7 != value)
                {
                    dioDirection7 = value;
                    OnPropertyChanged(nameof(DioDirection7));

                    // Slot 6 holds pin 7.
                    dioDirections[6] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioDirection8
        {
            get => dioDirection8;
            set
            {
                if (dioDirection8 != value)
                {
                    dioDirection8 = value;
                    OnPropertyChanged(nameof(DioDirection8));

                    dioDirections[7] = value;
                   // Slot 7 is the last array index; a ninth pin would need both arrays enlarged.
                   _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());

                }
            }
        }

        public bool DioValue1
        {
            get => dioValue1;
            set
            {
                if (dioValue1 != value)
                {
                    dioValue1 = value;
                    OnPropertyChanged(nameof(DioValue1));

                    dioValues[0] = value;
                    // Changing a value resends all current directions along with the eight values.
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue2
        {
            get => dioValue2;
            set
            {
                if (dioValue2 != value)
                {
                    dioValue2 = value;
                    OnPropertyChanged(nameof(DioValue2));

                    // Slot 1 holds pin 2. Setting the same value again skips both the notification
                    // and the frame.
                    dioValues[1] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue3
        {
            get => dioValue3;
            set
            {
                if (dioValue3 != value)
                {
                    dioValue3 = value;
                    OnPropertyChanged(nameof(DioValue3));

                    // Slot 2 holds pin 3; the frame carries this value with the other seven
                    // unchanged.
                    dioValues[2] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue4
        {
            get => dioValue4;
            set
            {
                if (dioValue4 != value)
                {
                    dioValue4 = value;
                    OnPropertyChanged(nameof(DioValue4));

                    // Slot 3 holds pin 4.
                    dioValues[3] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue5
        {
            get => dioValue5;
            set
            {
                if (dioValue5 != value)
                {
                    dioValue5 = value;
                    OnPropertyChanged(nameof(DioValue5));

                    // Slot 4 holds pin 5.
                    dioValues[4] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue6
        {
            get => dioValue6;
            set
            {
                if (dioValue6 != value)
                {
                    dioValue6 = value;
                    OnPropertyChanged(nameof(DioValue6));

                    // Slot 5 holds pin 6.
                    dioValues[5] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue7
        {
            get => dioValue7;
            set
            {
                if (dioValue7 != value)
                {
                    dioValue7 = value;
                    OnPropertyChanged(nameof(DioValue7));

                    // Slot 6 holds pin 7.
                    dioValues[6] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
        public bool DioValue8
        {
            get => dioValue8;
            set
            {
                if (dioValue8 != value)
                {
                    dioValue8 = value;
                    OnPropertyChanged(nameof(DioValue8));

                    // Slot 7 holds pin 8, the last value index.
                    dioValues[7] = value;
                    _communicationHandler?.Frames.SetDIO_1_8(dioValues.ToArray(), dioDirections.ToArray());
                }
            }
        }
    }
}
