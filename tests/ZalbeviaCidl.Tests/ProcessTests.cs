/*
 * Runs the tests whose effects reach the whole process: console output captured through
 * Cidl.Console and the static CidlDocument.g_Explicit flag. They cover argument errors, a missing
 * input file and the layout switch. Each test checks both the printed text and whether an output
 * file appears.
 */
using System;
using System.IO;
using Xunit;

namespace ZALBEVIA.CIDL.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside other test collections,
    /// since the console and g_Explicit are shared.
    /// </summary>
    [CollectionDefinition("Process", DisableParallelization = true)]
    public class ProcessCollection
    {
    }

    //
    // ProcessTests class - tests that read the console or change CidlDocument.g_Explicit, which
    // are process-wide, so they run apart from the rest and restore what they change.
    //
    [Collection("Process")]
    public class ProcessTests
    {
        [Fact]
        public void WrongArgumentCountPrintsHelpOnly()
        {
            // With two arguments instead of three, only the help text is printed.
            String text = Cidl.Console(() => CidlDocument.Main(new String[] { "/h", "shapes.idl" }));

            Assert.StartsWith(CidlDocument.constZalbeviaCidlCopyright, text);
            Assert.Contains("    /r - reverse", text);
            Assert.DoesNotContain("wrong switch error", text);
        }

        [Fact]
        public void UnknownSwitchPrintsHelpAndError()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = Cidl.Console(() => CidlDocument.Main(new String[] { "/x", cidl.PathOf("shapes.idl"), cidl.PathOf("out") }));

            Assert.Contains("    /h - header", text);
            // The error follows the help, at the very end of the output.
            Assert.EndsWith("wrong switch error" + Environment.NewLine, text);
            Assert.False(File.Exists(cidl.PathOf("out")));
        }

        [Fact]
        public void MissingFileIsReportedAndWritesNoOutput()
        {
            using Cidl cidl = new Cidl();
            // Starting at true makes the later false check prove that LoadXml returned false,
            // rather than reading the default.
            bool loaded = true;
            String text = Cidl.Console(() => loaded = new CidlDocument().LoadXml(cidl.PathOf("none.idl"), 0, null));

            Assert.False(loaded);
            Assert.Contains("FileNotFoundException", text);

            // The same missing input passed through Main must not create the output file.
            Cidl.Console(() => CidlDocument.Main(new String[] { "/h", cidl.PathOf("none.idl"), cidl.PathOf("out") }));
            Assert.False(File.Exists(cidl.PathOf("out")));
        }

        [Fact]
        public void ImplicitLayoutPutsRootBeforeObject()
        {
            using Cidl cidl = Cidl.Shapes();
            String types;
            String header;

            // Clearing g_Explicit selects the implicit layout. The finally sets it back to true
            // even if a run throws.
            CidlDocument.g_Explicit = false;
            try
            {
                types = cidl.Run("/h", "shapes.idl", "types.h");
                header = cidl.Run("/h", "shapes.odl", "shapes.h");
            }
            finally
            {
                CidlDocument.g_Explicit = true;
            }

            // In this layout the root sits just before the object, so the macros reach it by
            // casting the pointer and indexing [-1].
            Assert.Contains("#define Q__IShape(p) (((_root_Gfx __ZALBEVIA_PTR)(p))[-1].itbl->IShape)", types);
            Assert.Contains("#define Q__IStore(p) (ctbl_Disk[((_root_Disk __ZALBEVIA_PTR)(p))[-1].clid]->IStore)", types);
            Assert.DoesNotContain("T__IShape", types);
            Assert.DoesNotContain("DiskRef_FWD", types);
            // Circle no longer holds a root field.
            Assert.Contains("typedef struct _s_Circle {\n    VNPINUMBER __ZALBEVIA_VAL radius;\n} Circle;", header);
            Assert.Contains("#define CONSTRUCT_ROOT_Circle(p) ((_root_Gfx __ZALBEVIA_PTR)(p))[-1].itbl = ITBL__Circle", header);
            Assert.Contains("#define CONSTRUCT_ROOT_File(p) ((_root_Disk __ZALBEVIA_PTR)(p))[-1].clid = CLID__File", header);
        }
    }
}
