/*
 * Wraps native report writes so that failures come back as a bool, and adds an ArrayList that
 * raises Changed after each Add. HostReport.Write calls the subclass's ProtectedWrite.
 * OutputReport implements ProtectedWrite with a synchronous WriteFile on an integer handle.
 */
using System;

namespace USBLibrary
{
    internal abstract class HostReport
    {
        protected abstract bool ProtectedWrite(int deviceHandle, byte[] reportBuffer);

        internal bool Write(Byte[] reportBuffer, int deviceHandle)
        {
            bool success = false;
            // Any exception from ProtectedWrite is swallowed here, so a caller only ever sees
            // false on failure.
            try
            {
                success = ProtectedWrite(deviceHandle, reportBuffer);
            }
            catch { }
            return success;
        }
    }

    public class ListWithEvent : System.Collections.ArrayList
    {
        public event EventHandler Changed;

        // Invoke the Changed event; called whenever list changes:
        protected virtual void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        // Override some of the methods that can change the list;
        // invoke event after each:        
        public override int Add(object value)
        {
            int i = base.Add(value);
            // Raised after base.Add, so handlers already see the new item. Other mutators such as
            // Remove or Insert are not overridden and raise nothing.
            OnChanged(EventArgs.Empty);
            return i;
        }
    }

    internal class OutputReport : HostReport
    {
        protected override bool ProtectedWrite(
                        int hidHandle, byte[] outputReportBuffer)
        {
            int numberOfBytesWritten = 0;
            int result;
            bool success = false;
            try
            {
                // Passing the first element by reference hands WriteFile the whole array. An empty
                // array throws at that indexing, and the catch turns the throw into false.
                result = USBWINAPI.WriteFile(hidHandle, ref (outputReportBuffer[0]), outputReportBuffer.Length, ref numberOfBytesWritten, 0);
                success = result != 0 ? true : false;
            }
            catch
            {
            }
            return success;
        }
    }
}
