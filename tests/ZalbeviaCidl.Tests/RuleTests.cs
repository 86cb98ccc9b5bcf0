/*
 * Each test writes small IDL and ODL inputs into a fresh temporary folder through Cidl, runs one
 * command-line switch on them and checks exact substrings of the generated text. The tables
 * fixture is shared by the vtable, itbl, ctbl and completion tests, while the modifier and reverse
 * tests build their own inputs. Expected strings use "\n" line ends and exact spacing, so any
 * change to the generator's formatting breaks them.
 */
using System;
using Xunit;

namespace ZALBEVIA.CIDL.Tests
{
    //
    // RuleTests class - the rules that the switches rest on: vtable slots, itbl offsets, class id
    // tables, selection by modifier, excluded functions and locals read back.
    //
    public class RuleTests
    {
        /// <summary>
        /// IAB inherits IA (two methods) and IB in a non-native category; X has class id 1 and Y,
        /// with class id 3, inherits X's functions and overrides B1.
        /// </summary>
        private const String TableIdl = @"<idl>
  <interface name=""IA"">
    <method name=""A1"" type=""int""/>
    <method name=""A2"" type=""int""/>
  </interface>
  <interface name=""IB"">
    <method name=""B1"" type=""int""/>
  </interface>
  <interface name=""IAB"">
    <inherits name=""IA""/>
    <inherits name=""IB""/>
    <method name=""C1"" type=""int""/>
  </interface>
  <category name=""K"" native=""false"">
    <interface name=""IA""/>
    <interface name=""IB""/>
    <interface name=""IAB""/>
  </category>
</idl>";

        /// <summary>
        /// X names all four IAB methods without targets, Y's interface inherits from X and names
        /// only B1, and Helper belongs to no class.
        /// </summary>
        private const String TableOdl = @"<odl>
  <include file=""{dir}/t.idl""/>
  <class name=""X"" category=""K"" clid=""1"">
    <interface name=""IAB"">
      <method name=""A1""/>
      <method name=""A2""/>
      <method name=""B1""/>
      <method name=""C1""/>
    </interface>
  </class>
  <class name=""Y"" category=""K"" clid=""3"">
    <interface name=""IAB"" inherits=""X"">
      <method name=""B1"" target=""Y_B1""/>
    </interface>
  </class>
  <function name=""Helper"">
    <entry text=""return 0;""/>
  </function>
</odl>";

        /// <summary>
        /// Each call creates and deletes its own folder, and the include resolves through {dir} to
        /// an absolute path, so tests do not share files.
        /// </summary>
        private static String Tables(String option)
        {
            using Cidl cidl = new Cidl("t.idl", TableIdl, "t.odl", TableOdl);

            return cidl.Run(option, "t.odl", "out");
        }

        [Fact]
        public void ExplicitMethodReplacesInheritedImportInVtbl()
        {
            // Slots follow inheritance order: IA's A1 and A2, then IB's B1, then IAB's own C1. Y's
            // unnamed methods come from X under X__ names, while the explicit B1 takes its Y_B1
            // target.
            Assert.Contains("static const _vtbl_IAB vtbl_Y_IAB = {\n    X__A1\n  , X__A2\n  , Y_B1\n  , X__C1\n};", Tables("/i"));
        }

        [Fact]
        public void SecondBaseInterfaceStartsAfterFirstBaseSlots()
        {
            // The IA view starts at slot 0 of X's IAB vtable and the IB view at slot 2, because IA
            // fills two slots before it.
            Assert.Contains("const _itbl_K itbl_X = {\n    sizeof(X)\n  , VNPINULL\n  , VNPINULL\n  , VNPINULL\n"
                + "  , (_vtbl_IA __ZALBEVIA_PTR)((VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_PTR)&vtbl_X_IAB + 0)\n"
                + "  , (_vtbl_IB __ZALBEVIA_PTR)((VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_PTR)&vtbl_X_IAB + 2)\n"
                + "  , &vtbl_X_IAB\n};", Tables("/i"));
        }

        [Fact]
        public void CtblLeavesGapsBetweenClassIds()
        {
            // The table is indexed by class id: X sits at 1 and Y at 3, so indices 0 and 2 are
            // VNPINULL and there are four entries.
            Assert.Contains("const _itbl_K __ZALBEVIA_PTR ctbl_K[] = {\n    VNPINULL\n  , &itbl_X\n  , VNPINULL\n  , &itbl_Y\n};", Tables("/i"));
        }

        [Fact]
        public void CompletionWritesUnboundFunctionsAsExcludedBlocks()
        {
            String text = Tables("/c");

            // The unbound function is wrapped in an exclude comment, with an empty locals section
            // and its entry text between text markers.
            Assert.Contains("//<zalbevia:function name=\"Helper\">\n/*<zalbevia:comment>\n\n    Helper\n\n  </zalbevia:comment>*/\n"
                + "/*<zalbevia:exclude>\nVNPIVOID __ZALBEVIA_CALLTYPE Helper(VNPIVOID __ZALBEVIA_VAL _object)\n{\n"
                + "//<zalbevia:locals>\n//</zalbevia:locals>\n\n//<zalbevia:text>\nreturn 0;\n//</zalbevia:text>\n};\n"
                + "  </zalbevia:exclude>*/\n//</zalbevia:function>", text);
            // Unbound functions are written after the class functions, of which Y_B1 is the last.
            Assert.True(text.IndexOf("name=\"Helper\"") > text.IndexOf("name=\"Y_B1\""));
        }

        [Fact]
        public void HeaderAndForwardSelectByModifier()
        {
            // Pub and Shr are public and shared, Hid is hidden, Non has no modifier, and Non's A1
            // is an import bound to the external target Ext.
            String odl = @"<odl>
  <include file=""{dir}/t.idl""/>
  <class name=""Pub"" category=""K"" modifier=""public"">
    <interface name=""IA"">
      <method name=""A1"" modifier=""public""/>
      <method name=""A2"" modifier=""shared""/>
    </interface>
  </class>
  <class name=""Shr"" category=""K"" modifier=""shared""/>
  <class name=""Hid"" category=""K"" modifier=""hidden"">
    <interface name=""IA"" inherits=""Pub"">
      <method name=""A2"" modifier=""hidden""/>
    </interface>
  </class>
  <class name=""Non"" category=""K"">
    <interface name=""IA"">
      <method name=""A1"" target=""Ext"" modifier=""import""/>
      <method name=""A2""/>
    </interface>
  </class>
</odl>";
            using Cidl cidl = new Cidl("t.idl", TableIdl, "m.odl", odl);
            String header = cidl.Run("/h", "m.odl", "m.h");
            String forward = cidl.Run("/f", "m.odl", "m.f.h");

            // A class without a modifier is declared in the header, as are public and shared
            // methods.
            foreach (String name in new String[] { "_s_Pub Pub;", "_s_Shr Shr;", "_s_Non Non;", "Pub__A1(", "Pub__A2(" })
            {
                Assert.Contains(name, header);
                Assert.DoesNotContain(name, forward);
            }

            // Hidden classes and methods, and methods without a modifier, go only to the forward
            // file.
            foreach (String name in new String[] { "_s_Hid Hid;", "Hid__A2(", "Non__A2(" })
            {
                Assert.Contains(name, forward);
                Assert.DoesNotContain(name, header);
            }

            // Imported targets are declared in neither file.
            Assert.DoesNotContain("Ext(", header + forward);
        }

        [Fact]
        public void ReverseReadsLocalsAndTextButNotComments()
        {
            using Cidl cidl = new Cidl("f.c", "//<zalbevia:function name=\"F\">\n/*<zalbevia:comment>\n    edited\n  </zalbevia:comment>*/\n"
                + "//<zalbevia:locals>\n\tint a, b; char c;\n//</zalbevia:locals>\n"
                + "//<zalbevia:text>\n\treturn a;\n//</zalbevia:text>\n//</zalbevia:function>\n");
            String text = cidl.Run("/r", "f.c", "f.odl");

            // One declaration line listing several names yields one local per name, typed by its
            // declaration, and the entry text keeps its leading tab.
            Assert.Contains("<function name=\"F\">\n    <local name=\"a\" type=\"int\" />\n    <local name=\"b\" type=\"int\" />\n"
                + "    <local name=\"c\" type=\"char\" />\n    <entry text=\"\treturn a;\" />\n  </function>", text);
            // The text inside the comment block is not carried back into the ODL.
            Assert.DoesNotContain("edited", text);
        }
    }
}
