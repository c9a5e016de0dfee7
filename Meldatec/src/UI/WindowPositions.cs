using System;
using System.Collections.Generic;

namespace Meldatec.UI
{
    /// <summary>
    /// The saved positions of UserSettings, by name. Reading a name that was never saved gives
    /// an empty PositionData.
    /// </summary>
    [Serializable]
    public class WindowPositions
    {
        public List<PositionData> Items = new List<PositionData>();

        public PositionData this[string name]
        {
            get
            {
                PositionData data = Items.Find(item => item.Name == name);
                return data ?? new PositionData { Name = name };
            }
            set
            {
                Items.RemoveAll(item => item.Name == name);
                if (value != null)
                {
                    value.Name = name;
                    Items.Add(value);
                }
            }
        }
    }
}
