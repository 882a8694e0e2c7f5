using System;

namespace Jalvirix.IRRecognition
{
    /// <summary>
    /// One candidate of the recognition service: the RCF id and its state (DONE 2, DEFAULT 4).
    /// </summary>
    public struct processResultElement_t
    {
        public UInt16 rcfId;
        public UInt32 pulseToAppDataResult;
    }
}
