/*
 * Sends a captured IR pulse buffer to a remote recognition service and picks one result from its
 * reply. IrRecognize hex-encodes the pulses behind an 8-byte length header and posts them as JSON,
 * choosing between two URLs and frame shapes. It then checks the HTTP status through WebClient's
 * private response field, parses the body via a temporary file, and returns id/state pairs with an
 * error code. applyPriorities walks those pairs through a state machine that counts DONE and
 * DEFAULT results and chooses one id, reporting ambiguity through err.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using ISIRKNX1i_plugins.Model.IRRecognition;
using Newtonsoft.Json;

namespace Jalvirix.IRRecognition
{
    public class IRRecognizer
    {
        // Constants
        private const int STATE_DEFAULT = 4;
        /// <summary>
        /// Values matched against each result's pulseToAppDataResult; applyPriorities ignores any
        /// other value.
        /// </summary>
        private const int STATE_DONE = 2;

        // Enums
        public enum IrRecognizerError
        {
            /// <summary>
            /// NoError is returned only together with a non-empty array; every other value comes
            /// with an empty array.
            /// </summary>
            NoError = 0,
            ErrorConnectingToServer = 1,
            WrongStatusCode = 2,
            CouldNotParseResponse = 3,
            NoRcfRecognized = 4,
            BadRequest = 5,
        }

        private enum processResultState_t
        {
            /// <summary>
            /// Each state records whether none, one or several DONE results and none, one or
            /// several DEFAULT results have been seen; the trailing comments are shorthand for the
            /// same.
            /// </summary>
            INIT = 0,			            // +
            HAVE_DONE = 1,		            // DONE
            HAVE_MULTI_DONE = 2,            // MULTI DONE
            HAVE_DEFAULT = 3,		        // *
            HAVE_MULTI_DEFAULT = 4,         // MULTI *
            HAVE_DONE_DEFAULT = 5,          // DONE *
            HAVE_MULTI_DONE_DEFAULT = 6,    // MULTI DONE *
            HAVE_DONE_MULTI_DEFAULT = 7,    // DONE MULTI *
            HAVE_MULTI_DONE_MULTI_DEFAULT = 8	// MULTI DONE MULTI *
        }

        /// <summary>
        /// hasPICVersion selects both the v2 URL and the frame type that carries version; otherwise
        /// version is not sent. Network and HTTP failures set error and return an empty array
        /// instead of throwing.
        /// </summary>
        public static processResultElement_t[] IrRecognize(byte[] pulses, string userAgent, out IrRecognizerError error, bool hasPICVersion, string version)
		{
			processResultElement_t[] recognizedRcfs = new processResultElement_t[0];
			error = IrRecognizerError.NoError;

            //--- Step 1. Request analysis in server
            string requestUrl;
            if (!hasPICVersion)
                requestUrl = "http://recognizer.example/recognizer.php";
            else
                requestUrl = "http://recognizer.example/v2/recognizer.php";

			// Pulses as a byte stream HEX encoded
			string pulsesAsHex = ByteArrayToHexString(pulses);
            // Each byte becomes two hex characters, so this equals pulses.Length; for example, 3
            // bytes give 6 characters and a count of 3.
            int numPulses = pulsesAsHex.Length / 2;

            // The count is written big-endian into the last four bytes of an 8-byte zero header.
            // For example, 300 pulses (0x12C) give the header hex "000000000000012c".
            byte[] pulsesLength = BitConverter.GetBytes(numPulses);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(pulsesLength);
            byte[] irFramePulsesLength = new byte[8] { 0x0, 0x0, 0x0, 0x0, 0, 0, 0, 0 };

            Array.Copy(pulsesLength, 0, irFramePulsesLength, 4, 4);
            string irFramePulses = ByteArrayToHexString(irFramePulsesLength);

            // With three pulse bytes 0x01, 0xA0, 0xFF, the frame is "0000000000000003" followed by
            // "01a0ff".
            string irFrame = irFramePulses + pulsesAsHex;

			// Create the JSON request
            string jsonRequest;
            if (!hasPICVersion)
            {
                // Original version frame
                IrFrameFirstGen requestFrame = new IrFrameFirstGen(irFrame);
                jsonRequest = JsonConvert.SerializeObject(requestFrame);
            }
            else 
            {
                // PIC API version frame
                IrFrameSecGen requestFrame = new IrFrameSecGen(irFrame, version);
                jsonRequest = JsonConvert.SerializeObject(requestFrame);
            }

            const string httpContentType = "application/json";

			// Prepare connection to the server
			WebHeaderCollection headers = new WebHeaderCollection();
            headers.Add(HttpRequestHeader.UserAgent, userAgent);
			headers.Add(HttpRequestHeader.ContentType, httpContentType);
			WebClient webClient = new WebClient();
			webClient.Headers = headers;

			// Send the request to the server
			string serverResponseString = null;
			try
			{
				// Blocks the calling thread until the server replies, and returns only the
				// response body.
				serverResponseString = webClient.UploadString(requestUrl, "POST", jsonRequest);
			}
			catch (WebException wex) // No internet connection...
			{
                if (wex.InnerException == null)
                {
                    // This happens when the server responds with an unexpected status code
                    error = IrRecognizerError.BadRequest;
                    return recognizedRcfs;
                }
                else
                    error = IrRecognizerError.ErrorConnectingToServer;

                return recognizedRcfs;
			}
			catch (Exception)
			{
				error = IrRecognizerError.ErrorConnectingToServer;
				return recognizedRcfs;
			}

			// The status code is read through WebClient's non-public m_WebResponse field via
			// reflection, since UploadString exposes only the body. If that field is not found,
			// the reply is treated as unparseable.
			var webResponse = webClient.GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);
			if (webResponse == null)
			{
				error = IrRecognizerError.CouldNotParseResponse;
				return recognizedRcfs;
			}

			var response = webResponse.GetValue(webClient) as HttpWebResponse;
			if (response == null)
			{
				error = IrRecognizerError.CouldNotParseResponse;
				return recognizedRcfs;
			}

			// Any status other than 200 is rejected, including other success codes.
			if (response.StatusCode != HttpStatusCode.OK)
			{
				error = IrRecognizerError.WrongStatusCode;
				return recognizedRcfs;
			}


			//--- Step 2. Process response
			string tempFile = Path.GetTempFileName();
			File.WriteAllText(tempFile, serverResponseString);

			IrResult irResult;
			string resultMessage;
			if (!TryParseResultJsonFile(tempFile, out irResult, out resultMessage))
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
                error = IrRecognizerError.CouldNotParseResponse;
                return recognizedRcfs;
            }

            // Parse successful
            if (File.Exists(tempFile)) File.Delete(tempFile);

            // The comparison is exact and case-sensitive, so any other result string counts as no
            // recognition.
            if (!irResult.result.Equals("ok"))
            {
                error = IrRecognizerError.NoRcfRecognized;
                return recognizedRcfs;
            }

            if (irResult.data.recognitionResult.Count == 0)
            {
                error = IrRecognizerError.NoRcfRecognized;
                return recognizedRcfs;
            }

            recognizedRcfs = new processResultElement_t[irResult.data.recognitionResult.Count];

            for (int i = 0; i < recognizedRcfs.Length; i++)
            {
                // In the default unchecked context, an id above 65535 keeps only its low 16 bits;
                // for example, 65537 becomes 1.
                recognizedRcfs[i].rcfId = (UInt16)irResult.data.recognitionResult[i].rcfID;
                recognizedRcfs[i].pulseToAppDataResult = (UInt32)irResult.data.recognitionResult[i].state;
            }

            return recognizedRcfs;
        }

        private static string ByteArrayToHexString(byte[] pulses)
        {
            // Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff"; the
            // capacity matches the output length exactly.
            StringBuilder builder = new StringBuilder(pulses.Length * 2);
            foreach (byte b in pulses)
            {
                builder.AppendFormat("{0:x2}", b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses an IrResult from a JSON file.
        /// </summary>
        /// <param name="filePath">Path to the JSON file.</param>
        /// <param name="irResult">IrResult (out).</param>
        /// <param name="resultMessage">Result message.</param>
        /// <returns></returns>
        private static bool TryParseResultJsonFile(string filePath, out IrResult irResult, out string resultMessage)
        {
            // This instance supplies the type for deserialization and is the out value if parsing
            // fails.
            irResult = new IrResult();

            // Deserialize the file into the given 'irResult'.
            object irResultAsObj;
            // On failure, the inner message is wrapped with the file path.
            if (!TryParseJsonFile(filePath, irResult.GetType(), out irResultAsObj, out resultMessage))
            {
                resultMessage = string.Format("'{0}' could not be parsed:\n{1}", filePath, resultMessage);
                return false;
            }

            // Cast from object
            try
            {
                // The cast throws only if the deserializer produced a different type.
                irResult = (IrResult)irResultAsObj;
            }
            catch (Exception ex)
            {
                resultMessage = string.Format("Exception while casting '{0}' as {1}:\n{2}", filePath, "IrResult", ex.Message);
                return false;
            }

            resultMessage = "ok";
            return true;
        }

        /// <summary>
        /// Parses a JSON file against a given type.
        /// </summary>
        /// <param name="filePath">Path to the JSON file.</param>
        /// <param name="type">The type to parse the JSON file content into.</param>
        /// <param name="obj">The object resulted from the deserialization.</param>
        /// <param name="resultMessage">Result message.</param>
        /// <returns></returns>
        private static bool TryParseJsonFile(string filePath, Type type, out object obj, out string resultMessage)
        {
            string fileToParse = filePath;
            obj = null;

            try
            {
                // The reader is disposed after deserializing, and any exception from opening or
                // parsing is turned into a false return with the message.
                using (StreamReader sr = File.OpenText(fileToParse))
                {
                    var serializer = new JsonSerializer();
                    obj = serializer.Deserialize(sr, type);
                }
            }
            catch (Exception ex)
            {
                resultMessage = string.Format("Exception while deserializing '{0}':\n{1}", fileToParse, ex.Message);
                return false;
            }

            resultMessage = "ok";
            return true;
        }

        /// <summary>
        /// Returns 0 and sets resultRCF and err when at least one element has state DONE or
        /// DEFAULT. Otherwise it returns -1 and leaves both ref values untouched. Elements with any
        /// other state are skipped.
        /// </summary>
        public static int applyPriorities(processResultElement_t[] rcfs, ref int err, ref UInt16 resultRCF)
        {
            processResultState_t state = processResultState_t.INIT;
            int result = -1;
            int ix = 0;
            UInt16 rcfIdDone = 0;
            UInt16 rcfIdDef = 0;
            // For each kind, only the first id seen is kept; a later one of the same kind moves
            // the state to a MULTI variant without overwriting the id.
            while (ix < rcfs.Length)
            {
                UInt16 currRcfId = rcfs[ix].rcfId;
                UInt32 pulseToAppDataResult = rcfs[ix].pulseToAppDataResult;
                switch (state)
                {
                    case processResultState_t.INIT:
                        if (pulseToAppDataResult == STATE_DONE)
                        {
                            rcfIdDone = currRcfId;
                            state = processResultState_t.HAVE_DONE;
                        }
                        else if (pulseToAppDataResult == STATE_DEFAULT)
                        {
                            rcfIdDef = currRcfId;
                            state = processResultState_t.HAVE_DEFAULT;
                        }
                        break;
                    case processResultState_t.HAVE_DONE:
                        if (pulseToAppDataResult == STATE_DONE)
                            state = processResultState_t.HAVE_MULTI_DONE;
                        else if (pulseToAppDataResult == STATE_DEFAULT)
                        {
                            rcfIdDef = currRcfId;
                            state = processResultState_t.HAVE_DONE_DEFAULT;
                        }
                        break;
                    case processResultState_t.HAVE_MULTI_DONE:
                        if (pulseToAppDataResult == STATE_DEFAULT)
                        {
                            rcfIdDef = currRcfId;
                            state = processResultState_t.HAVE_MULTI_DONE_DEFAULT;
                        }
                        break;
                    case processResultState_t.HAVE_DEFAULT:
                        if (pulseToAppDataResult == STATE_DONE)
                        {
                            rcfIdDone = currRcfId;
                            state = processResultState_t.HAVE_DONE_DEFAULT;
                        }
                        else if (pulseToAppDataResult == STATE_DEFAULT)
                            state = processResultState_t.HAVE_MULTI_DEFAULT;
                        break;
                    case processResultState_t.HAVE_MULTI_DEFAULT:
                        if (pulseToAppDataResult == STATE_DONE)
                        {
                            rcfIdDone = currRcfId;
                            state = processResultState_t.HAVE_DONE_MULTI_DEFAULT;
                        }
                        break;
                    case processResultState_t.HAVE_DONE_DEFAULT:
                        if (pulseToAppDataResult == STATE_DONE)
                            state = processResultState_t.HAVE_MULTI_DONE_DEFAULT;
                        else if (pulseToAppDataResult == STATE_DEFAULT)
                            state = processResultState_t.HAVE_DONE_MULTI_DEFAULT;
                        break;
                    case processResultState_t.HAVE_MULTI_DONE_DEFAULT:
                        if (pulseToAppDataResult == STATE_DEFAULT)
                            state = processResultState_t.HAVE_MULTI_DONE_MULTI_DEFAULT;
                        break;
                    case processResultState_t.HAVE_DONE_MULTI_DEFAULT:
                        if (pulseToAppDataResult == STATE_DONE)
                            state = processResultState_t.HAVE_MULTI_DONE_MULTI_DEFAULT;
                        break;
                    case processResultState_t.HAVE_MULTI_DONE_MULTI_DEFAULT:
                        break;
                    default:
                        state = processResultState_t.INIT;
                        break;
                }
                ix++;
            }

            // Exactly one DONE gives that DONE id with err 0. Several DONEs give the first DEFAULT
            // id with err 1 if a DEFAULT exists, else the first DONE id with err 2. With no DONE,
            // one DEFAULT gives err 0 and several give err 1. Example: states 4,2,2,4 end in
            // MULTI_DONE_MULTI_DEFAULT, giving the first DEFAULT id and err 1.
            switch (state)
            {
                // No DONE or DEFAULT element was found, so result stays -1.
                case processResultState_t.INIT:
                    break;
                case processResultState_t.HAVE_DONE:
                    resultRCF = rcfIdDone;
                    err = 0;
                    result = 0;
                    break;
                case processResultState_t.HAVE_MULTI_DONE:
                    resultRCF = rcfIdDone;
                    err = 2;
                    result = 0;
                    break;
                case processResultState_t.HAVE_DEFAULT:
                    resultRCF = rcfIdDef;
                    err = 0;
                    result = 0;
                    break;
                case processResultState_t.HAVE_MULTI_DEFAULT:
                    resultRCF = rcfIdDef;
                    err = 1;
                    result = 0;
                    break;
                case processResultState_t.HAVE_DONE_DEFAULT:
                    resultRCF = rcfIdDone;
                    err = 0;
                    result = 0;
                    break;
                case processResultState_t.HAVE_MULTI_DONE_DEFAULT:
                    resultRCF = rcfIdDef;
                    err = 1;
                    result = 0;
                    break;
                case processResultState_t.HAVE_DONE_MULTI_DEFAULT:
                    resultRCF = rcfIdDone;
                    err = 0;
                    result = 0;
                    break;
                case processResultState_t.HAVE_MULTI_DONE_MULTI_DEFAULT:
                    resultRCF = rcfIdDef;
                    err = 1;
                    result = 0;
                    break;
            }
            return (result);
        }
    }
}
