/*
 * Declares MI out-of-band record and value contracts, both rendering themselves as text.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public interface MIOOBRecord
    {
        String toString();
    }
    public interface MIValue
    {
        String toString();
        void Reindex();
    }
}
