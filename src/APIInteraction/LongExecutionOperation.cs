/*
 * Base for multi-step jobs driven one DoStep call at a time. A subclass advances step and marks
 * completion through hasEnded, resultOk and resultMessage, which callers read once DoStep returns
 * true.
 */
namespace TALTEVAN.APIInteraction
{
    public abstract class LongExecutionOperation
    {
        public string name;
        public int step;
        public bool hasEnded;
        public bool resultOk;
        public string resultMessage;

        public LongExecutionOperation(string name)
        {
            this.name = name;
            this.step = 0;
            this.hasEnded = false;
            this.resultOk = false;
            this.resultMessage = "";
        }

        // Returns true when the operation has totally ended
        // False otherwise
        // Progress is calculated as:
        // progress = step * 100f / totalSteps
        public abstract bool DoStep(out int progressPercent, out string progressOperation);

        private void SetResult(bool ok, string message)
        {
            this.resultOk = ok;
            this.resultMessage = message;
        }

        /// <summary>
        /// Records the outcome and stops the operation. Subclasses also set these same fields
        /// directly.
        /// </summary>
        public void SetResultAndEnd(bool ok, string message)
        {
            SetResult(ok, message);
            this.hasEnded = true;
        }
    }
}
