/*
 * Runs each generator switch over one shared sample and checks fragments of the text that Run
 * returns. Each test builds the sample with Cidl.Shapes and disposes it through using. Run is
 * given a switch, an input name and an output name. Every switch reads shapes.odl except the first
 * header test, which reads shapes.idl. The last test chains /c, an edit, /r and /c again, so its
 * steps must run in that order.
 */
using System;
using Xunit;

namespace ZALBEVIA.CIDL.Tests
{
    //
    // JobTests class - one test for each switch, run on the shapes sample.
    //
    public class JobTests
    {
        [Fact]
        public void IdlHeaderWritesTablesAndMacros()
        {
            using Cidl cidl = Cidl.Shapes();
            // The .idl input yields the shared type layer: vtable structs, per-category interface
            // tables, root structs and access macros.
            String text = cidl.Run("/h", "shapes.idl", "types.h");

            // Each vtable slot is a function pointer whose first parameter is the category root
            // pointer, here _root_Gfx, followed by the method's own arguments marked by value or
            // by pointer.
            Assert.Contains("typedef struct _s_vtbl_IShape {\n"
                + "   VNPIRESULT ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR Open )( _root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL Object, VNPINUMBER __ZALBEVIA_VAL mode);\n"
                + "   VNPIRESULT ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR Area )( _root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL Object, VNPINUMBER __ZALBEVIA_PTR area);\n"
                + "}  _vtbl_IShape;", text);
            // Load takes a DiskRef as its object rather than a _root_ pointer.
            Assert.Contains("__ZALBEVIA_PTR Load )( DiskRef __ZALBEVIA_VAL Object);\n   VNPIRESULT ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR Save )", text);
            Assert.Contains("    const _vtbl_IShape __ZALBEVIA_PTR IShape;\n} _itbl_Gfx;", text);
            // A Gfx root holds a pointer to its interface table, while the Disk root on the next
            // check holds only a numeric clid.
            Assert.Contains("typedef struct _s_root_Gfx {\n    const _itbl_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL itbl;\n} _root_Gfx;", text);
            Assert.Contains("typedef struct _s_root_Disk {\n    VNPINUMBER __ZALBEVIA_VAL clid;\n} _root_Disk;", text);
            Assert.Contains("typedef _root_Disk __ZALBEVIA_PTR DiskRef;", text);
            Assert.Contains("#define T__IShape(i) ((i)->IShape)", text);
            Assert.Contains("#define Q__IShape(p) ((p)->itbl->IShape)", text);
            // A Disk root has no table pointer, so the Disk query macro looks the table up in
            // ctbl_Disk by the object's clid.
            Assert.Contains("#define Q__IStore(p) (ctbl_Disk[(p)->clid]->IStore)", text);
            Assert.Contains("#define I__IStore const _vtbl_IStore __ZALBEVIA_PTR", text);
        }

        [Fact]
        public void OdlHeaderWritesPublicClassesAndMacros()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = cidl.Run("/h", "shapes.odl", "shapes.h");

            Assert.Contains("extern const _itbl_Disk __ZALBEVIA_PTR ctbl_Disk[];", text);
            // In this layout the object struct starts with its root, so a Circle pointer can be
            // read as a _root_Gfx pointer.
            Assert.Contains("typedef struct _s_Circle {\n    _root_Gfx root;\n    VNPINUMBER __ZALBEVIA_VAL radius;\n} Circle;", text);
            Assert.Contains("VNPIRESULT __ZALBEVIA_CALLTYPE Circle__Area( _root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL Object, VNPINUMBER __ZALBEVIA_PTR area);", text);
            // Loose__Go takes a VNPIVOID pointer rather than a category root.
            Assert.Contains("VNPIRESULT __ZALBEVIA_CALLTYPE Loose__Go( VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_VAL Object);", text);
            Assert.Contains("#define ITBL__Ring &itbl_Ring", text);
            Assert.Contains("DiskItbl __ZALBEVIA_CALLTYPE get_itbl_File();", text);
            // The value 1 matches clid="1" on Circle, which the template test reads back.
            Assert.Contains("#define CLID__Circle 1", text);
            Assert.Contains("#define CONSTRUCT_ROOT_File(p) (p)->clid = CLID__File", text);
        }

        [Fact]
        public void ForwardWritesHiddenClassesAndOtherFunctions()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = cidl.Run("/f", "shapes.odl", "shapes.f.h");

            // Ring is checked here and not in the public header test, and its inner member is
            // written without __ZALBEVIA_VAL.
            Assert.Contains("typedef struct _s_Ring {\n    _root_Gfx root;\n"
                + "    VNPINUMBER __ZALBEVIA_VAL radius;\n    VNPINUMBER inner;\n} Ring;", text);
            Assert.Contains("VNPIRESULT __ZALBEVIA_CALLTYPE Ring_Area( _root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL Object, VNPINUMBER __ZALBEVIA_PTR area);", text);
            Assert.Contains("VNPIRESULT __ZALBEVIA_CALLTYPE Circle_Init( _root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL Object);", text);
        }

        [Fact]
        public void ImplementationWritesTables()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = cidl.Run("/i", "shapes.odl", "shapes.i.c");

            // The Circle vtable lists its IShape methods in interface order: Open, then Area.
            Assert.Contains("static const _vtbl_IShape vtbl_Circle_IShape = {\n    Circle_Open\n  , Circle__Area\n};", text);
            // The IBase slot points at the same Ring IShape vtable at offset 0, which matches the
            // template's mapping of IBase to IShape.
            Assert.Contains("const _itbl_Gfx itbl_Ring = {\n    sizeof(Ring)\n  , _ITBL__Circle\n  , VNPINULL\n  , VNPINULL\n"
                + "  , (_vtbl_IBase __ZALBEVIA_PTR)((VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_PTR)&vtbl_Ring_IShape + 0)\n"
                + "  , &vtbl_Ring_IShape\n};", text);
            Assert.Contains("  , Circle_Init\n  , Circle_Kill\n", text);
            // Slots 0 and 1 are null, so File is found at index 2, the index that Q__IStore takes
            // from clid.
            Assert.Contains("const _itbl_Disk __ZALBEVIA_PTR ctbl_Disk[] = {\n    VNPINULL\n  , VNPINULL\n  , &itbl_File\n};", text);
            Assert.Contains("DiskItbl __ZALBEVIA_CALLTYPE get_itbl_File()\n{\n\treturn _ITBL__File;\n}", text);
        }

        [Fact]
        public void CompletionWritesFunctionStubs()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = cidl.Run("/c", "shapes.odl", "shapes.c");

            // The stub keeps its tagged sections for function, comment, locals and text, and it
            // casts the incoming _object to Circle after the assert.
            Assert.Contains("//<zalbevia:function name=\"Circle_Open\">\n/*<zalbevia:comment>\n\n    Circle_Open\n        mode - val VNPINUMBER\n\n  </zalbevia:comment>*/\n"
                + "VNPIRESULT __ZALBEVIA_CALLTYPE Circle_Open(_root_Gfx __ZALBEVIA_PTR __ZALBEVIA_VAL _object, VNPINUMBER __ZALBEVIA_VAL mode)\n{\n"
                + "\tCircle __ZALBEVIA_PTR object;\n\n//<zalbevia:locals>\n//</zalbevia:locals>\n\n"
                + "\tVNPIASSERT(ISVNPINULL(_object), ZALBEVIA_E_POINTER);\n\n\tobject = (Circle __ZALBEVIA_PTR)_object;\n\n"
                + "//<zalbevia:text>\n\t// TODO: Add your implementation code here\n\n\treturn ZALBEVIA_S_DONE;\n//</zalbevia:text>\n};\n//</zalbevia:function>", text);
            // A shared method works on _object alone.
            Assert.Contains("VNPINUMBER __ZALBEVIA_PTR area)\n{\n//<zalbevia:locals>", text);
            // Splitting on the tag and subtracting one counts the occurrences: one match gives two
            // pieces, and 2 - 1 = 1, so Circle_Open is written exactly once.
            Assert.Equal(1, text.Split("name=\"Circle_Open\"").Length - 1);
            Assert.Contains("VNPIRESULT __ZALBEVIA_CALLTYPE Loose__Go(VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_VAL _object)", text);
        }

        [Fact]
        public void TemplateRebuildsTheOdl()
        {
            using Cidl cidl = Cidl.Shapes();
            String text = cidl.Run("/t", "shapes.odl", "template.odl");

            Assert.Contains("<include file=\"" + cidl.PathOf("shapes.idl") + "\" />", text);
            Assert.Contains("<class name=\"Circle\" category=\"Gfx\" clid=\"1\" modifier=\"public\" comment=\"round\">", text);
            Assert.Contains("<method name=\"Area\" target=\"Circle__Area\" modifier=\"shared\" />", text);
            Assert.Contains("<interface name=\"IBase\" target=\"IShape\" />", text);
            Assert.Contains("<method name=\".init\" type=\"VNPIRESULT\" target=\"Circle_Init\" comment=\"\" />", text);
            Assert.Contains("<method name=\"Open\" target=\"Circle_Open\" modifier=\"import\" />", text);
            Assert.Contains("<member name=\"inner\" type=\"VNPINUMBER\" />", text);
        }

        [Fact]
        public void ReverseKeepsEditedBodiesThroughInclude()
        {
            using Cidl cidl = Cidl.Shapes();
            String stub = cidl.Run("/c", "shapes.odl", "shapes.c");
            // The edited stub is written back as shapes.c, so the reverse pass reads a changed
            // body.
            cidl.Write("shapes.c", stub.Replace("\t// TODO: Add your implementation code here", "\tobject->radius = mode;"));

            String bodies = cidl.Run("/r", "shapes.c", "bodies.odl");
            // The body is stored in an XML attribute, so > appears as &gt;.
            Assert.Contains("<entry text=\"\tobject-&gt;radius = mode;\" />", bodies);

            // The include of bodies.odl goes right after the opening odl tag, so the next /c run
            // reads the saved bodies.
            cidl.Write("shapes.odl", Cidl.Odl.Replace("<odl>", "<odl>\n  <include file=\"{dir}/bodies.odl\"/>"));
            String again = cidl.Run("/c", "shapes.odl", "again.c");
            Assert.Contains("//<zalbevia:text>\n\tobject->radius = mode;\n\n\treturn ZALBEVIA_S_DONE;\n//</zalbevia:text>", again);
        }
    }
}
