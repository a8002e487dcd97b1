/*
 * Runs the LightXmlFixup program in-process against temporary XML files, then checks its console
 * report and the files it leaves behind. Each test writes fixtures into a temp directory and
 * passes their paths to Run, which invokes the program's entry point with Console.Out captured.
 * The test then reloads the files and uses Values to flatten each list for comparison. Dispose
 * deletes the directory afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace LightXmlFixup.Tests
{
    // Both tests swap Console.Out, so they stay in one class, which xunit runs one test at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own empty directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object[] because Invoke takes the entry point's
                // parameters as an array; passing args alone would spread its strings as separate
                // parameters.
                Assembly.Load("LightXmlFixup").EntryPoint!.Invoke(null, new object[] { args });
            }
            finally
            {
                // This is restored in finally so that an exception from the program doesn't leave
                // later output going into this writer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string Write(string name, string xml)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>
        /// Renders each child as Name=value, taking the value attribute for attributeList entries
        /// or the Value child for cutfAttributes items, e.g. "color=1,Intensity=1".
        /// </summary>
        private static string Values(XElement list) =>
            string.Join(",", list.Elements().Select(e => e.Name.LocalName + "=" + (e.Attribute("value")?.Value ?? e.Element("Value")?.Value)));

        [Fact]
        public void RemovesDuplicatesFromLightItemsAndSaves()
        {
            // Only the first light item has duplicates, and names that differ only in case count
            // as equal. attributeList loses Color and two of the three camera entries, and Items
            // loses one entry from each Name pair, five in all. The nameless items, the second
            // light and the camera object stay as written.
            var path = Write("cutscene.xml", @"<cutscene><pCutsceneObjects>
  <Item type=""rage__cutfLightObject"">
    <attributeList><color value=""1""/><Intensity value=""1""/><Color value=""2""/><camera value=""1""/><CAMERA value=""2""/><camera value=""3""/></attributeList>
    <cutfAttributes><Items>
      <Item><Name>range</Name><Value>1</Value></Item><Item><Name>RANGE</Name><Value>2</Value></Item>
      <Item><Name>camera</Name><Value>1</Value></Item><Item><Name>Camera</Name><Value>2</Value></Item>
      <Item><Value>a</Value></Item><Item><Value>b</Value></Item>
    </Items></cutfAttributes>
  </Item>
  <Item type=""rage__cutfLightObject""><attributeList><color value=""3""/></attributeList></Item>
  <Item type=""rage__cutfCameraObject""><attributeList><color value=""1""/><color value=""2""/></attributeList></Item>
</pCutsceneObjects></cutscene>");

            var output = Run(path);

            // Line endings are normalised because the program writes the platform newline.
            Assert.Equal($"5 attribute(s) removed in file: '{path}'\nSaving file '{path}'\n", output.Replace("\r", ""));
            var items = XDocument.Load(path).Root!.Element("pCutsceneObjects")!.Elements("Item").ToList();
            // The expected survivors are the first color but the last camera.
            Assert.Equal("color=1,Intensity=1,camera=3", Values(items[0].Element("attributeList")!));
            Assert.Equal("Item=1,Item=2,Item=a,Item=b", Values(items[0].Element("cutfAttributes")!.Element("Items")!));
            Assert.Equal("color=3", Values(items[1].Element("attributeList")!));
            // The duplicate colors survive here because only light objects are processed.
            Assert.Equal("color=1,color=2", Values(items[2].Element("attributeList")!));
        }

        [Fact]
        public void SkipsBadFilesAndGoesOn()
        {
            const string duplicate = @"<c><Item type=""rage__cutfLightObject""><attributeList><a value=""1""/><a value=""2""/></attributeList></Item></c>";
            var missing = Path.Combine(dir, "missing.xml");
            var readOnly = Write("readonly.xml", duplicate);
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            var malformed = Write("malformed.xml", "<c><Item>");
            var clean = Write("clean.xml", @"<c><Item type=""rage__cutfLightObject""><attributeList><a value=""1""/></attributeList></Item></c>");
            var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(clean, written);
            var dirty = Write("dirty.xml", duplicate);

            // The dirty file comes last, so its report shows that the earlier bad inputs did not
            // stop the run.
            var output = Run(missing, readOnly, malformed, clean, dirty);

            Assert.Contains($"Input file '{missing}' did not exist on disk, skipping.", output);
            Assert.Contains($"Input file '{readOnly}' is read only, skipping.", output);
            // The read-only file must be left exactly as it was written.
            Assert.Equal(duplicate, File.ReadAllText(readOnly));
            Assert.Contains($"Exception occurred processing file '{malformed}', skipping.", output);
            Assert.Contains($"0 attribute(s) removed in file: '{clean}'", output);
            Assert.DoesNotContain($"Saving file '{clean}'", output);
            // An unchanged write time shows that a file with nothing removed is not rewritten.
            Assert.Equal(written, File.GetLastWriteTimeUtc(clean));
            Assert.Contains($"1 attribute(s) removed in file: '{dirty}'", output);
            Assert.Single(XDocument.Load(dirty).Descendants("a"));
        }
    }
}
