// Stand-in for CodeTitans.JSon's JSonWriter, which no registry serves: the members the installer
// calls, handing on to Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace CodeTitans.JSon
{
    public class JSonWriter
    {
        private readonly StringWriter mOutput = new StringWriter();
        private readonly JsonTextWriter mWriter;

        public JSonWriter()
        {
            mWriter = new JsonTextWriter(mOutput);
        }

        public void WriteObjectBegin()
        {
            mWriter.WriteStartObject();
        }

        public void WriteMember(string name, string value)
        {
            mWriter.WritePropertyName(name);
            mWriter.WriteValue(value);
        }

        public void WriteObjectEnd()
        {
            mWriter.WriteEndObject();
        }

        public override string ToString()
        {
            mWriter.Flush();
            return mOutput.ToString();
        }
    }
}
