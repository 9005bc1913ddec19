namespace Dalie64.Diagnostics
{
    /// <summary>
    /// A named debug trace. Lines are written to the debug output only when the trace is enabled.
    /// </summary>
    public class Trace
    {
        private readonly string mCategory;
        private readonly string mName;
        private readonly bool mIsEnabled;

        /// <summary>
        /// Creates a trace for a category and a source name.
        /// </summary>
        /// <param name="theCategory">Trace category, written before each line.</param>
        /// <param name="theName">Name of the traced source.</param>
        /// <param name="isEnabled">Whether lines are written at all.</param>
        public Trace(string theCategory, string theName, bool isEnabled)
        {
            mCategory = theCategory;
            mName = theName;
            mIsEnabled = isEnabled;
        }

        /// <summary>
        /// Writes one line to the debug output.
        /// </summary>
        public void WriteLine(string theMessage)
        {
            if (mIsEnabled)
            {
                System.Diagnostics.Debug.WriteLine(mName + ": " + theMessage, mCategory);
            }
        }
    }
}
