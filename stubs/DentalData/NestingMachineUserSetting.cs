// Replacement for the CAD's DentalData.NestingMachineUserSetting: a user's choices for one machine, with change notification.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DentalData
{
    [Serializable]
    public class NestingMachineUserSetting : INotifyPropertyChanged
    {
        string machineName;
        int? colletTypeIndex;
        bool? hiddenByUser, useForNestingInCAD, waterCoolingEnabledByUser;

        public string MachineName { get => machineName; set => Set(ref machineName, value); }
        public int? ColletTypeIndex { get => colletTypeIndex; set => Set(ref colletTypeIndex, value); }
        public bool? HiddenByUser { get => hiddenByUser; set => Set(ref hiddenByUser, value); }
        public bool? UseForNestingInCAD { get => useForNestingInCAD; set => Set(ref useForNestingInCAD, value); }
        public bool? WaterCoolingEnabledByUser { get => waterCoolingEnabledByUser; set => Set(ref waterCoolingEnabledByUser, value); }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
