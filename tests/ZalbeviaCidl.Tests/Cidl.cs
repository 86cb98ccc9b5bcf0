using System;
using System.IO;

namespace ZALBEVIA.CIDL.Tests
{
    //
    // Cidl class - writes input files into a new temporary folder and runs the program on them
    // through CidlDocument.Main, as the command line does. "{dir}" in a file's text stands for
    // that folder, so includes name absolute paths.
    //
    internal class Cidl : IDisposable
    {
        public readonly String Folder;

        public Cidl(params String[] namesAndTexts)
        {
            Folder = Path.Combine(Path.GetTempPath(), "cidl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);

            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                Write(namesAndTexts[i], namesAndTexts[i + 1]);
            }
        }

        public String PathOf(String name)
        {
            return Path.Combine(Folder, name);
        }

        public void Write(String name, String text)
        {
            File.WriteAllText(PathOf(name), text.Replace("{dir}", Folder));
        }

        /// <summary>
        /// Runs one switch and returns the text of the file it wrote.
        /// </summary>
        public String Run(String option, String input, String output)
        {
            CidlDocument.Main(new String[] { option, PathOf(input), PathOf(output) });

            return File.ReadAllText(PathOf(output));
        }

        /// <summary>
        /// Returns what action prints; the console is process-wide, so callers run serially.
        /// </summary>
        public static String Console(Action action)
        {
            TextWriter saved = System.Console.Out;
            StringWriter writer = new StringWriter();

            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(saved);
            }

            return writer.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Types: IShape inherits IBase; IStore inherits ILoose, which is in no category; Gfx is
        /// native, Disk is not and names its type and itbl.
        /// </summary>
        public const String Idl = @"<idl>
  <typedef name=""VNPINUMBER"" type=""long""/>
  <interface name=""IBase"">
    <method name=""Open"" type=""VNPIRESULT"">
      <parameter name=""mode"" type=""VNPINUMBER"" vector=""val""/>
    </method>
  </interface>
  <interface name=""IShape"">
    <inherits name=""IBase""/>
    <method name=""Area"" type=""VNPIRESULT"">
      <parameter name=""area"" type=""VNPINUMBER"" vector=""out""/>
    </method>
  </interface>
  <interface name=""ILoose"">
    <method name=""Load"" type=""VNPIRESULT""/>
  </interface>
  <interface name=""IStore"">
    <inherits name=""ILoose""/>
    <method name=""Save"" type=""VNPIRESULT""/>
  </interface>
  <category name=""Gfx"">
    <interface name=""IBase""/>
    <interface name=""IShape""/>
  </category>
  <category name=""Disk"" native=""false"" type=""DiskRef"" itbl=""DiskItbl"">
    <interface name=""IStore""/>
  </category>
</idl>";

        /// <summary>
        /// Classes: public Circle, hidden Ring that inherits Circle and overrides Area, public File,
        /// and Loose, which is in no category.
        /// </summary>
        public const String Odl = @"<odl>
  <include file=""{dir}/shapes.idl""/>
  <class name=""Circle"" category=""Gfx"" clid=""1"" modifier=""public"" comment=""round"">
    <interface name=""IShape"">
      <method name=""Open"" target=""Circle_Open""/>
      <method name=""Area"" modifier=""shared""/>
    </interface>
    <member name=""radius"" type=""VNPINUMBER"" vector=""val""/>
    <method name="".init"" type=""VNPIRESULT"" target=""Circle_Init""/>
    <method name="".kill"" type=""VNPIRESULT"" target=""Circle_Kill""/>
  </class>
  <class name=""Ring"" category=""Gfx"" inherits=""Circle"" modifier=""hidden"">
    <interface name=""IShape"" inherits=""Circle"">
      <method name=""Area"" target=""Ring_Area""/>
    </interface>
    <member name=""inner"" type=""VNPINUMBER""/>
  </class>
  <class name=""File"" category=""Disk"" clid=""2"" modifier=""public"">
    <interface name=""IStore"">
      <method name=""Load"" target=""File_Load""/>
      <method name=""Save"" target=""File_Save""/>
    </interface>
  </class>
  <class name=""Loose"">
    <method name=""Go"" type=""VNPIRESULT"" modifier=""public""/>
  </class>
</odl>";

        public static Cidl Shapes()
        {
            return new Cidl("shapes.idl", Idl, "shapes.odl", Odl);
        }
    }
}
