/*
 * Treats two DeviceInfo values as equal when both Name and Index match, and hashes that same pair
 * joined by "#", so equal devices hash alike.
 */
using IESDebugger;
using System;
using System.Collections.Generic;

namespace DebugServerConsole
{
    public class DeviceCompare : IEqualityComparer<DeviceInfo>
    {
        public bool Equals(DeviceInfo x, DeviceInfo y)
        {
            if (x.Name == y.Name && x.Index == y.Index) return true;
            return false;
        }
        public int GetHashCode(DeviceInfo obj)
        {
            return (obj.Name + "#" + obj.Index).GetHashCode();
        }
    }
}
