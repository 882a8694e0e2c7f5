/*
 * Data shapes for the recognizer's JSON: two request frames, the second adding a version field,
 * and the reply, whose data holds a list of id/state pairs. Field names serialize as written, so
 * renaming one changes the JSON.
 */
using System.Collections.Generic;

namespace ISIRKNX1i_plugins.Model.IRRecognition
{
    public class IrFrameFirstGen
    {
        public string irFrame;

        public IrFrameFirstGen(string _irFrame)
        {
            irFrame = _irFrame;
        }
    }

    public class IrFrameSecGen
    {
        public string irFrame;
        public string versionPIC;

        public IrFrameSecGen(string _irFrame, string _versionPIC)
        {
            irFrame = _irFrame;
            versionPIC = _versionPIC;
        }
    }

    public class IrResult
    {
        public string result;
        public Data data;
    }

    public class Data
    {
        public IList<RecognitionResult> recognitionResult;
        public string recvd;
    }

    public class RecognitionResult
    {
        public int rcfID;
        public int state;
    }
}
