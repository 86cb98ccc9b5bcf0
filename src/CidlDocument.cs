/*
 * Reads XML description files whose root is either idl or odl, following their include elements,
 * into shared name-keyed collections of interfaces, categories, classes, functions and typedefs,
 * and then writes C source text or an XML template from that model. Main passes exactly three
 * arguments to Run, which picks a mode from the switch. Every mode except reverse first calls
 * LoadXml on the input file and then AdjustOdl when any loaded file had an odl root. The
 * generators then walk the same collections: GenerateIdl writes type and vtable declarations,
 * GenerateHdr and GenerateFwd write header declarations, GenerateImp writes table initializers,
 * GenerateTxt writes function bodies and GenerateOdlTempl writes an odl template. Reverse mode
 * instead scans a generated C file with ParseTxt and writes the recovered function bodies back out
 * as odl XML through GenerateFdl; the generators rely on Run having opened HeaderWriter or
 * TemplWriter first.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;

namespace ZALBEVIA.CIDL
{
    /// <summary>
    /// Holds the model built from every loaded file. Interfaces, categories, classes and functions
    /// are keyed by name, so a name that appears in several files or places resolves to one object.
    /// That object is filled in by whichever element defines it, and it may already exist as an
    /// empty placeholder created by an earlier reference.
    /// </summary>
    public class CidlDocument
    {
        /// <summary>
        /// Printed by ShowHelp and copied into the comment block at the top of every generated C
        /// file.
        /// </summary>
        public const string constZalbeviaCidlCopyright = "VNPICIDL Version .NET 0.01.0026-alpha Copyright (C) 2003-2005 TorbeNia";
        /// <summary>
        /// Keyed by the file name exactly as it was written in the include element or on the
        /// command line. LoadXml consults it so a file is parsed at most once, and GenerateOdlTempl
        /// writes the level-1 entries back out as include elements.
        /// </summary>
        public CidlCollection IncludeFiles;
        /// <summary>
        /// Shared interface definitions keyed by name; classes refer to them through per-class
        /// ClonInterface wrappers whose Master points here.
        /// </summary>
        public CidlCollection Interfaces;
        public CidlCollection Categories;
        /// <summary>
        /// Classes from idl and odl sections alike; the Global flag on each class decides which
        /// generators write it.
        /// </summary>
        public CidlCollection Classes;
        /// <summary>
        /// Generated C functions keyed by function name; several classes can bind their methods to
        /// the same entry, and ParseTxt adds functions here by the name found in the text.
        /// </summary>
        public CidlCollection Functions;
        /// <summary>
        /// Added without a key, so duplicates accumulate; each entry's Vector holds "idl" or "odl"
        /// to record which section it came from, and the generators filter on that tag.
        /// </summary>
        public CidlCollection TypeDefs;
        /// <summary>
        /// Opened by Run for the C output and wrapped by HeaderWriter, which every C generator
        /// writes through.
        /// </summary>
        public FileStream HeaderStream;
        public StreamWriter HeaderWriter;
        /// <summary>
        /// Used only by template and reverse modes; Run sets it to null again after closing it.
        /// </summary>
        public XmlTextWriter TemplWriter;
        /// <summary>
        /// Set by LoadXml as soon as any loaded file has an odl root element. It selects the odl
        /// generators over GenerateIdl and decides whether AdjustOdl runs.
        /// </summary>
        public bool HasOdl;

        /// <summary>
        /// Creates every collection empty so that LoadXml and the Notified methods can add entries
        /// without null checks; HasOdl starts false until an odl root is seen.
        /// </summary>
        public CidlDocument()
        {
            Interfaces = new CidlCollection();
            Categories = new CidlCollection();
            Classes = new CidlCollection();
            Functions = new CidlCollection();
            IncludeFiles = new CidlCollection();
            TypeDefs = new CidlCollection();
            HasOdl = false;
        }
        
        /// <summary>
        /// Writes the usage text to the console; it is shown for a wrong argument count and for an
        /// unknown switch.
        /// </summary>
        public static void ShowHelp()
        {
            Console.WriteLine("{0}", constZalbeviaCidlCopyright);
            Console.WriteLine();
            Console.WriteLine("    ZalbeviaCidl.Exe [switch] [in file] [out file]");
            Console.WriteLine();
            Console.WriteLine("    /h - header");
            Console.WriteLine("    /i - implementation");
            Console.WriteLine("    /f - forward");
            Console.WriteLine("    /c - completion");
            Console.WriteLine("    /t - template");
            Console.WriteLine("    /r - reverse");
            Console.WriteLine();
        }

        /// <summary>
        /// Any argument count other than three shows help and does nothing else, so Run is only
        /// reached with a switch, an input path and an output path.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length == 3)
            {
                CidlDocument document = new CidlDocument();
                document.Run(args);
            }
            else
            {
                ShowHelp();
            }
        }

        /// <summary>
        /// Run sets up the output in a fixed order: it parses the switch, loads the input, adjusts
        /// the odl model, opens the output, writes the guard and banner, calls one generator and
        /// then closes the guard. An unknown switch or a failed load returns before the output file
        /// is created, so an existing output file is left untouched in those cases.
        /// </summary>
        public void Run(string[] args)
        {
            if (args.Length == 3)
            {
                // Captured once, so the guard token, the generated stamp and the year in the
                // banner all come from the same instant.
                DateTime nowTime = DateTime.Now;
                string guardToken;
                string fileKind;
                bool modeTemplate = false;
                bool modeImplement = false;
                bool modeCompletion = false;
                bool modeForward = false;
                bool modeReverse = false;

                // "/h" sets no flag, so it falls through to the header branch of the later
                // if-chains. Any unrecognised switch prints help and returns before anything is
                // read or written.
                switch(args[0])
                {
                case "/h":
                    break;
                case "/t":
                    modeTemplate = true;
                    break;
                case "/i":
                    modeImplement = true;
                    break;
                case "/c":
                    modeCompletion = true;
                    break;
                case "/f":
                    modeForward = true;
                    break;
                case "/r":
                    modeReverse = true;
                    break;
                default:
                    ShowHelp();
                    Console.WriteLine("wrong switch error");
                    return;
                }

                // Reverse mode never calls LoadXml, so the model holds only the functions ParseTxt
                // finds in the text file. GenerateFdl writes them under an odl root, using the
                // function, local and entry elements that LoadXml's odl branch reads back.
                if (modeReverse)
                {
                    ParseTxt(args[1]);
                    // WriteStartDocument(false) marks the document as not standalone, and Indented
                    // formatting puts each element on its own line.
                    TemplWriter = new XmlTextWriter(args[2], Encoding.Default);
                    TemplWriter.Formatting = Formatting.Indented;
                    TemplWriter.WriteStartDocument(false);
                    TemplWriter.WriteDocType("vnpiodl", null, null, null);
                    TemplWriter.WriteStartElement("odl");
                    GenerateFdl();
                    TemplWriter.WriteEndElement();
                    TemplWriter.Flush();
                    TemplWriter.Close();
                    TemplWriter = null;
                    return;
                }
                
                // LoadXml has already reported a file that fails to load; no output is written.
                if (!LoadXml(args[1], 0, null))
                {
                    return;
                }

                // AdjustOdl runs only after the whole include tree is loaded, because the
                // interface inheritance it walks can come from any included file.
                if (HasOdl)
                {
                    AdjustOdl();
                }

                // Template mode writes XML and returns before HeaderStream is opened, so no C file
                // is produced in that mode.
                if (modeTemplate)
                {
                    TemplWriter = new XmlTextWriter(args[2], Encoding.Default);
                    TemplWriter.Formatting = Formatting.Indented;
                    TemplWriter.WriteStartDocument(false);
                    TemplWriter.WriteDocType("vnpiodl", null, null, null);
                    TemplWriter.WriteStartElement("odl");
                    GenerateOdlTempl();
                    TemplWriter.WriteEndElement();
                    TemplWriter.Flush();
                    TemplWriter.Close();
                    TemplWriter = null;
                    return;
                }
                else if (modeImplement || modeCompletion)
                {
                    // fileKind becomes part of the guard macro name, so MODULE and HEADER outputs
                    // get different macros even for the same token.
                    fileKind = "MODULE";
                }
                else
                {
                    fileKind = "HEADER";
                }

                // Each half is a 32-bit hash code written as eight uppercase hex digits, and a
                // negative value appears in its two's-complement form; a hash of -1, for example,
                // gives FFFFFFFF. The token therefore depends on both the output path and the
                // moment of generation.
                guardToken = String.Format("{0:X8}", args[2].GetHashCode()) + "_" + String.Format("{0:X8}", nowTime.GetHashCode());
                // FileMode.Create truncates an existing file of the same name before writing.
                HeaderStream  = new FileStream(args[2], FileMode.Create, FileAccess.Write | FileAccess.Read);
                HeaderWriter = new StreamWriter(HeaderStream, Encoding.Default);

                // The guard opened here is closed by the matching #endif at the end of Run, with
                // the same token and kind.
                HeaderWriter.WriteLine("#ifndef __ZALBEVIA_{0}_{1}_INCLUDED__", guardToken, fileKind);
                HeaderWriter.WriteLine("#define __ZALBEVIA_{0}_{1}_INCLUDED__", guardToken, fileKind);
                HeaderWriter.WriteLine();

                HeaderWriter.WriteLine("// {0}", constZalbeviaCidlCopyright);
                HeaderWriter.WriteLine("// generated {0}", nowTime);
                HeaderWriter.WriteLine();
                HeaderWriter.WriteLine("// Copyright (C) Ralrizo Fenralio 2003-{0}. All rights reserved.", nowTime.Year);
                HeaderWriter.WriteLine();
                
                // The extern "C" wrapper is written only for header and forward output and for
                // idl-only input; implementation and completion output go without it.
                if (!modeImplement && !modeCompletion)
                {
                    HeaderWriter.WriteLine("#ifdef __cplusplus");
                    HeaderWriter.WriteLine("extern \"C\" {");
                    HeaderWriter.WriteLine("#endif");
                    HeaderWriter.WriteLine();
                }

                // With an odl model the mode picks exactly one generator: /i gives GenerateImp, /f
                // gives GenerateFwd for the hidden declarations, /c gives GenerateTxt, and /h
                // gives GenerateHdr.
                if (HasOdl)
                {
                    if (modeImplement)
                    {
                        GenerateImp();
                    }
                    else if (modeForward)
                    {
                        GenerateFwd(false);
                    }
                    else if (modeCompletion)
                    {
                        GenerateTxt();
                    }
                    else
                    {
                        GenerateHdr();
                    }
                }
                else
                {
                    // Without any odl root the /i, /f and /c switches make no difference, and
                    // GenerateIdl writes the type declarations in every remaining mode.
                    GenerateIdl();
                }
                
                if (!modeImplement && !modeCompletion)
                {
                    HeaderWriter.WriteLine("#ifdef __cplusplus");
                    HeaderWriter.WriteLine("}");
                    HeaderWriter.WriteLine("#endif");
                    HeaderWriter.WriteLine();
                }

                HeaderWriter.WriteLine("#endif //  __ZALBEVIA_{0}_{1}_INCLUDED__", guardToken, fileKind);
                // Closing the StreamWriter also closes HeaderStream underneath it, and the
                // HeaderStream field still refers to that closed stream afterwards.
                HeaderWriter.Flush();
                HeaderWriter.Close();
            }
        }

        /// <summary>
        /// Gets or creates a class by name. A class that is named as a base or a category member
        /// before its own element has been parsed gets an empty placeholder, and ParseClasses fills
        /// it in when it reaches the definition.
        /// </summary>
        public CidlClass NotifiedClass(string ClassName)
        {
            CidlClass cls;

            if (Classes.ContainsKey(ClassName))
            {
                cls = (CidlClass)Classes[ClassName];
            }
            else
            {
                cls = new CidlClass();
                cls.Name = ClassName;
                Classes.Add(cls.Name, cls);
            }

            return cls;
        }

        /// <summary>
        /// Binds a method of myClass to a generated function through a ClonFunction keyed by the
        /// method's FullName. An existing binding keeps its entry and only merges in the new
        /// modifier through CidlKnownModifiers.Combine. When the old modifier counts as an import,
        /// which is the case InheritMethods creates by passing "import", the binding is redirected
        /// to the given function, so a class's own method element replaces a binding it inherited
        /// from a base class.
        /// </summary>
        public ClonFunction IsolateFunction(CidlClass myClass, CidlMethod myMethod, CidlFunction Function, string modifier)
        {
            ClonFunction Lfun;

            Lfun = myClass.FindFunction(myMethod);
            
            if (Lfun != null)
            {
                string oldModifier = Lfun.Modifier;
                Lfun.Modifier = CidlKnownModifiers.Combine(Lfun.Modifier, modifier);
                
                // The old modifier is read before Combine so that an inherited binding can still
                // be recognised after the new modifier has been merged in.
                if (Function != null && CidlKnownModifiers.IsImport(oldModifier))
                {
                    Lfun.Function = Function;
                    // A function's Class and Method are set only by its first binder. A base-class
                    // function that is reused by an inheriting class therefore keeps pointing at
                    // the base class, and GenerateFunction writes its body in that class's
                    // context.
                    if (Function.Class == null)
                    {
                        Function.Method = myMethod;
                        Function.Class = myClass;
                    }
                }
            }
            else
            {
                // A new binding takes the modifier as given, which may be null; a null modifier is
                // treated by GenerateFwd as not public.
                Lfun = new ClonFunction();
                
                Lfun.Function = Function;
                Lfun.Modifier = modifier;
                
                if (Function.Class == null)
                {
                    Function.Method = myMethod;
                    Function.Class = myClass;
                }

                Lfun.Method = myMethod;
                myClass.Functions.Add(myMethod.FullName, Lfun);
            }

            return Lfun;
        }

        /// <summary>
        /// Gets or creates the per-class wrapper for an interface. Its Master is the shared
        /// definition from Interfaces, so methods added to the master anywhere become visible
        /// through every class that lists it.
        /// </summary>
        public ClonInterface IsolatedInterface(CidlCollection myInterfaces, string InterfaceName)
        {
            ClonInterface intf;

            if (myInterfaces.ContainsKey(InterfaceName))
            {
                intf = (ClonInterface)myInterfaces[InterfaceName];
            }
            else
            {
                intf = new ClonInterface();
                intf.Master = NotifiedInterface(InterfaceName);
                myInterfaces.Add(InterfaceName, intf);
            }

            return intf;
        }

        /// <summary>
        /// Gets or creates a shared interface by name. An interface named only in an inherits or
        /// category element starts with no methods until its own element is parsed.
        /// </summary>
        public CidlInterface NotifiedInterface(string InterfaceName)
        {
            CidlInterface intf;

            if (Interfaces.ContainsKey(InterfaceName))
            {
                intf = (CidlInterface)Interfaces[InterfaceName];
            }
            else
            {
                intf = new CidlInterface();
                intf.Name = InterfaceName;
                Interfaces.Add(intf.Name, intf);
            }

            return intf;
        }

        /// <summary>
        /// Gets or creates a category by name; classes and interfaces link to it in both directions
        /// as they are parsed.
        /// </summary>
        public CidlCategory NotifiedCategory(string CategoryName)
        {
            CidlCategory Category;

            if (Categories.ContainsKey(CategoryName))
            {
                Category = (CidlCategory)Categories[CategoryName];
            }
            else
            {
                Category = new CidlCategory();
                Category.Name = CategoryName;
                Categories.Add(Category.Name, Category);
            }

            return Category;
        }

        /// <summary>
        /// Gets or creates a generated function by name. The name defaults to Class__method at the
        /// callers, for example Foo__Bar for method Bar of class Foo, unless a target attribute
        /// supplies another name.
        /// </summary>
        public CidlFunction NotifiedFunction(string FunctionName)
        {
            CidlFunction Function;

            if (Functions.ContainsKey(FunctionName))
            {
                Function = (CidlFunction)Functions[FunctionName];
            }
            else
            {
                Function = new CidlFunction();
                Function.Name = FunctionName;
                Functions.Add(Function.Name, Function);
            }

            return Function;
        }

        /// <summary>
        /// Loads one file, first recursing into its include elements, and merges everything it
        /// contains into the shared collections. IncludeLevel is 0 for the command-line file and
        /// rises by one for each nested include; targetName is the include's target attribute,
        /// which GenerateOdlTempl writes back in place of the file name. The result is false on a
        /// load error or any exception, and a false from a nested include stops the parent as well.
        /// </summary>
        public bool LoadXml(string XmlFileName, int IncludeLevel, string targetName)
        {
            try
            {
                // The file is registered before it is parsed, so a file reached through a second
                // include path or through an include cycle returns true at once instead of being
                // read again; a file that fails to load also stays registered.
                if (!IncludeFiles.ContainsKey(XmlFileName))
                {
                    CidlIncludeFile incl = new CidlIncludeFile();
                    incl.FileName = XmlFileName;
                    incl.IncludeLevel = IncludeLevel;
                    incl.TargetName = targetName;
                    IncludeFiles.Add(XmlFileName, incl);
                }
                else
                {
                    return true;
                }

                XmlDocument xDoc;
                
                try
                {
                    xDoc = new XmlDocument();
                    // With no resolver set, external DTDs and entities referenced by the file are
                    // not fetched while loading.
                    xDoc.XmlResolver = null;
                    xDoc.Load(XmlFileName);
                }
                catch (Exception e)
                {
                    // The load error is written to the console, and the false result makes every
                    // caller up the include chain stop as well.
                    Console.WriteLine(e.ToString());
                    return false;
                }

                XmlNodeList xlst;
                XmlAttribute attr;

                XmlAttribute targetAttr;
                
                // Includes are loaded before this file's own content, so classes and interfaces
                // that InheritMethods needs from included files are already populated when this
                // file's classes are parsed.
                xlst = xDoc.SelectNodes("idl/include");
                foreach(XmlNode node in xlst)
                {
                    attr = node.Attributes["file"];
                    targetAttr = node.Attributes["target"];
                    // A missing file attribute leaves attr null, and the resulting exception is
                    // caught by the outer handler, which reports it and returns false.
                    if (!LoadXml(attr.Value, IncludeLevel + 1,  (targetAttr != null) ?  targetAttr.Value : null))
                    {
                        return false;
                    }
                }
                
                xlst = xDoc.SelectNodes("idl/typedef");
                foreach (XmlNode node in xlst)
                {
                    // Both name and type are required here; a missing attribute throws and fails
                    // the whole load.
                    CidlMember typeDef = new CidlMember(node.Attributes["name"].Value, node.Attributes["type"].Value);
                    typeDef.Vector = "idl";
                    TypeDefs.Add(typeDef);
                }
                
                xlst = xDoc.SelectNodes("idl/interface");
                foreach (XmlNode node in xlst)
                {
                    CidlInterface intf;
                    
                    attr = node.Attributes["name"];

                    // The interface may already exist as a placeholder created by an earlier
                    // inherits or category reference; its comment is replaced on every definition,
                    // with an empty string when the attribute is absent.
                    intf = NotifiedInterface(attr.Value);

                    attr = node.Attributes["comment"];
                    if (attr != null)
                    {
                        intf.Comment = attr.Value;
                    }
                    else
                    {
                        intf.Comment = "";
                    }

                    XmlNodeList xlstInherits = node.SelectNodes("inherits");
                    if (xlstInherits != null)
                    {
                        foreach (XmlNode nI in xlstInherits)
                        {
                            // Bases are shared objects, so a base defined later or in another file
                            // is still the same instance that this interface's Inherits holds.
                            CidlInterface Base = NotifiedInterface(nI.Attributes["name"].Value);
                            intf.Inherits.Add(Base.Name, Base);
                        }
                    }

                    XmlNodeList xlstMethods = node.SelectNodes("method");
                    // The interface's methods are added to its Methods collection keyed by method
                    // name; no class is passed, so no functions are bound here.
                    ParseMethods(xlstMethods, intf, null, (IncludeLevel != 0));
                }
                
                xlst = xDoc.SelectNodes("idl/category");
                foreach (XmlNode node in xlst)
                {
                    CidlCategory Category;
                    
                    attr = node.Attributes["name"];
                    // A category's settings are overwritten every time a category element with
                    // that name is read, so the last definition loaded wins.
                    Category = NotifiedCategory(attr.Value);

                    attr = node.Attributes["type"];
                    if (attr != null)
                        Category.Type = attr.Value;
                    else
                        Category.Type = "";

                    attr = node.Attributes["itbl"];
                    if (attr != null)
                        Category.Itbl = attr.Value;
                    else
                        Category.Itbl = "";
                    
                    // Native defaults to true when the attribute is absent. Convert.ToBoolean
                    // accepts "true" or "false" in any letter case, and any other text throws and
                    // fails the load.
                    attr = node.Attributes["native"];
                    if (attr != null)
                        Category.Native = Convert.ToBoolean(attr.Value);
                    else
                        Category.Native = true;
                    
                    attr = node.Attributes["comment"];
                    if (attr != null)
                        Category.Comment = attr.Value;
                    else
                        Category.Comment = "";
                    
                    XmlNodeList xlstInterfaces = node.SelectNodes("interface");
                    if (xlstInterfaces != null)
                    {
                        foreach (XmlNode nI in xlstInterfaces)
                        {
                            // Listing an interface under a category sets that interface's
                            // Category, and a later category listing the same interface replaces
                            // it. The order of Category.Interfaces also sets the slot order of the
                            // _itbl struct written by GenIdlCategory and of the initializer
                            // written by GenerateImp.
                            CidlInterface intf = NotifiedInterface(nI.Attributes["name"].Value);
                            Category.Interfaces.Add(intf.Name, intf);
                            intf.Category = Category;
                        }
                    }
                }
                
                xlst = xDoc.SelectNodes("idl/class");
                // Classes under the idl root are always marked global, which makes GenerateIdl
                // write their struct definitions and keeps the odl generators from writing code
                // for them.
                ParseClasses(xlst, true);
                
                // Typedefs from the odl section are tagged "odl", so GenerateHdr and
                // GenerateOdlTempl write them while GenerateIdl skips them.
                xlst = xDoc.SelectNodes("odl/typedef");
                foreach (XmlNode node in xlst)
                {
                    CidlMember typeDef = new CidlMember(node.Attributes["name"].Value, node.Attributes["type"].Value);
                    typeDef.Vector = "odl";
                    TypeDefs.Add(typeDef);
                }

                XmlAttribute LAttr;

                // SelectSingleNode with a bare name matches only a root element called odl, so the
                // odl branch runs only for files whose root is odl.
                XmlNode ndOdl = xDoc.SelectSingleNode("odl");
                if (ndOdl != null)
                {
                    HasOdl = true;
                    
                    foreach (XmlNode ndOdlInclude in ndOdl.SelectNodes("include"))
                    {
                       LAttr = ndOdlInclude.Attributes["file"];
                       XmlAttribute LTargetAttr = ndOdlInclude.Attributes["target"];

                       // Includes inside the odl root are loaded after this file's idl content but
                       // before its odl classes, so base classes named by those classes are
                       // populated first.
                       if (!LoadXml(LAttr.Value, IncludeLevel + 1, (LTargetAttr != null) ? LTargetAttr.Value : null))
                            {
                                return false;
                            }
                    }
                    
                    XmlNodeList xlstClasses = ndOdl.SelectNodes("class");
                    // Odl classes from the command-line file are non-global, which is what the odl
                    // generators write code for; odl classes pulled in from included files are
                    // treated as global.
                    ParseClasses(xlstClasses, IncludeLevel != 0);

                    XmlNodeList xlstFun = ndOdl.SelectNodes("function");

                    if (xlstFun != null)
                    {
                        foreach (XmlNode fn in xlstFun)
                        {
                            // A function element only adds to the named function, so the same name
                            // appearing in two loaded files ends up with the locals and entries of
                            // both.
                            CidlFunction Function = NotifiedFunction(fn.Attributes["name"].Value);

                            XmlNodeList xlstLocals = fn.SelectNodes("local");
                            if (xlstLocals != null)
                            {
                                foreach (XmlNode nL in xlstLocals)
                                {
                                    CidlMember local = new CidlMember(nL.Attributes["name"].Value, nL.Attributes["type"].Value);
                                    // The vector attribute is optional here; without it the
                                    // local's Vector keeps whatever value CidlMember gave it, and
                                    // DecodeVector adds no suffix for that value unless it is one
                                    // of the four known tags.
                                    XmlNode nVec = nL.Attributes["vector"];
                                    if (nVec != null)
                                        local.Vector = nVec.Value;
                                    Function.Locals.Add(local.Name, local);
                                }
                            }

                            XmlNodeList xlstTextEntries = fn.SelectNodes("entry");
                            if (xlstTextEntries != null)
                            {
                                foreach (XmlNode nTE in xlstTextEntries)
                                {
                                    // Each entry holds one line of body text, which
                                    // GenerateFunction writes back verbatim between the text
                                    // markers.
                                    CidlEntry TextEntry = new CidlEntry(nTE.Attributes["text"].Value);
                                    Function.Entries.Add(TextEntry);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies a base class's bindings into myClass for every method of myInterface and of its
        /// bases, bases first, each bound with the modifier "import". The base class is expected to
        /// hold a binding for every one of those methods already; this is why includes are loaded
        /// before the classes that inherit from them.
        /// </summary>
        public void InheritMethods(CidlClass myClass, CidlInterface myInterface, CidlClass baseClass)
        {
            foreach (CidlInterface nI in myInterface.Inherits)
            {
                InheritMethods(myClass, nI, baseClass);
            }

            // Passing "import" lets a later method element of myClass override the binding through
            // IsolateFunction, and it keeps GenerateFunction and GenerateFwd from writing a body
            // or prototype for the borrowed function.
            foreach (CidlMethod nM in myInterface.Methods)
            {
                IsolateFunction(myClass, nM, baseClass.FindFunction(nM).Function, "import");
            }
        }

        /// <summary>
        /// Parses class elements from either section and fills in the shared class objects. global
        /// is true for idl classes and for odl classes from included files. The order inside each
        /// class matters: interface bindings, including inherited ones, are made before the
        /// class-level methods and the members are read.
        /// </summary>
        public void ParseClasses(XmlNodeList xlstClasses, bool global)
        {
            if (xlstClasses != null)
            {
                foreach (XmlNode nC in xlstClasses)
                {
                    CidlClass cls;
                    XmlAttribute attr;

                    attr = nC.Attributes["name"];
                    cls = NotifiedClass(attr.Value);

                    // Global, Comment, Struct, Category, Inherits and ClassId are all overwritten
                    // each time a class element with this name is parsed, so the last element
                    // loaded decides them.
                    cls.Global = global;

                    attr = nC.Attributes["comment"];
                    if (attr != null)
                        cls.Comment = attr.Value;
                    else
                        cls.Comment = "";

                    attr = nC.Attributes["struct"];
                    if (attr != null)
                        cls.Struct = attr.Value;
                    else
                        cls.Struct = "";

                    attr = nC.Attributes["category"];
                    if (attr != null)
                    {
                        // The class is added to the category's Classes, which GenerateHdr and
                        // GenerateImp iterate to write itbl macros, ctbl arrays and get_itbl
                        // functions.
                        cls.Category = NotifiedCategory(attr.Value);
                        cls.Category.Classes.Add(cls.Name, cls);
                    }
                    else
                        cls.Category = null;

                    attr = nC.Attributes["inherits"];
                    if (attr != null)
                        cls.Inherits = NotifiedClass(attr.Value);
                    else
                        cls.Inherits = null;

                    attr = nC.Attributes["clid"];
                    // A missing clid gives -1. The generators use ClassId only when it is above
                    // zero, so 0 also means that the class has no slot in the ctbl array. Text
                    // that does not parse as a number throws and fails the load.
                    if (attr != null)
                        cls.ClassId = Convert.ToInt32(attr.Value);
                    else
                        cls.ClassId = -1;
                    
                    attr = nC.Attributes["modifier"];
                    // Unlike the other attributes, the modifier is kept from the first element
                    // that supplied one; later elements cannot replace it.
                    if (attr != null && cls.Modifier == null)
                        cls.Modifier = attr.Value;

                    XmlNodeList xlstInterfaces = nC.SelectNodes("interface");
                    if (xlstInterfaces != null)
                    {
                        foreach (XmlNode nI in xlstInterfaces)
                        {
                            // Each interface element gives the class its own wrapper for the named
                            // shared interface, created on first mention.
                            ClonInterface intf = IsolatedInterface(cls.Interfaces, nI.Attributes["name"].Value);
                            
                            attr = nI.Attributes["target"];
                            if (attr != null)
                            {
                                // With a target, GenerateImp writes no vtable for this interface;
                                // its itbl slot instead points into the target interface's vtable
                                // at the offset where this interface's slots begin.
                                intf.Target = NotifiedInterface(attr.Value);
                            }

                            attr = nI.Attributes["inherits"];
                            if (attr != null)
                            {
                                CidlClass Base = NotifiedClass(attr.Value);
                                // An inherits attribute here copies the named base class's
                                // bindings for this interface and all of its base interfaces
                                // before the method elements below are read, so those method
                                // elements can then override individual inherited bindings.
                                InheritMethods(cls, intf.Master, Base);
                            }

                            XmlNodeList xlstMets = nI.SelectNodes("method");
                            if (xlstMets != null)
                            {
                                foreach (XmlNode nM in xlstMets)
                                {
                                    XmlAttribute mA;
                                    XmlAttribute mT;
                                    XmlAttribute mC;
                                    mA = nM.Attributes["name"];
                                    mT = nM.Attributes["target"];
                                    mC = nM.Attributes["modifier"];

                                    // The method is looked up by name on the shared interface, and
                                    // it is bound to the function named by its target attribute
                                    // or, without one, to Class__method; for class Foo and method
                                    // Bar that is Foo__Bar.
                                    ClonFunction mObj =
                                            IsolateFunction(
                                                cls,
                                                intf.Master.FindMethod(mA.Value),
                                                    NotifiedFunction(
                                                        (mT == null)
                                                                ?
                                                                    cls.Name + "__" + mA.Value
                                                                :
                                                                    mT.Value
                                                        ),
                                                (mC != null) ? mC.Value : null
                                                );

                                    attr = nM.Attributes["comment"];
                                    // The comment is stored on the shared function object, so two
                                    // classes that bind the same function overwrite each other's
                                    // comment.
                                    if (attr != null)
                                        mObj.Function.Comment = attr.Value;
                                    else
                                        mObj.Function.Comment = "";
                                }
                            }
                        }
                    }

                    XmlNodeList xlstMethods = nC.SelectNodes("method");
                    if (xlstMethods != null)
                    {
                        // Class-level methods belong to no interface. GenerateOdlTempl writes back
                        // exactly these, since it selects the bindings whose method has no
                        // Interface.
                        ParseMethods(xlstMethods, null, cls, global);
                    }

                    XmlNodeList xlstMembers = nC.SelectNodes("member");
                    if (xlstMembers != null)
                    {
                        foreach (XmlNode nM in xlstMembers)
                        {
                            // Name and type are required and vector is optional. Members are keyed
                            // by name and written in collection order by GenerateHdrMembers and
                            // GenerateOdlTempl.
                            CidlMember member = new CidlMember(nM.Attributes["name"].Value, nM.Attributes["type"].Value);

                            XmlNode xmlVecAttr = nM.Attributes["vector"];
                            if (xmlVecAttr != null)
                                member.Vector = xmlVecAttr.Value;

                            cls.Members.Add(member.Name, member);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new CidlMethod for every method element, with its parameters. With an interface
        /// it adds the method to that interface; with a class it binds the method to a function.
        /// One of myInterface and myClass is null at each call.
        /// </summary>
        public void ParseMethods(XmlNodeList xlstMethods, CidlInterface myInterface, CidlClass myClass, bool global)
        {
            if (xlstMethods != null)
            {
                foreach (XmlNode method in xlstMethods)
                {
                    CidlMethod cmeth = new CidlMethod();
                    XmlNode xmlAttr;

                    cmeth.Name = method.Attributes["name"].Value;
                    cmeth.Type = method.Attributes["type"].Value;
                    cmeth.Interface = myInterface;
                    xmlAttr = method.Attributes["comment"];
                    if (xmlAttr == null)
                        cmeth.Comment = "";
                    else
                        cmeth.Comment = xmlAttr.Value;

                    if (myInterface != null)
                    {
                        // The method is keyed by its name, and GenIdlMethods later writes the
                        // interface's methods in the collection's order as the vtable slots.
                        myInterface.Methods.Add(cmeth.Name, cmeth);
                    }

                    XmlNodeList xlst = method.SelectNodes("parameter");
                    if (xlst != null)
                    {
                        foreach (XmlNode param in xlst)
                        {
                            CidlParameter cparam = new CidlParameter();
                            cparam.Name = param.Attributes["name"].Value;
                            // Name, vector and type are all required on a parameter; a missing one
                            // throws and fails the load. Locals and members, by contrast, make
                            // vector optional.
                            cparam.Vector = param.Attributes["vector"].Value;
                            cparam.Type = param.Attributes["type"].Value;
                            xmlAttr = param.Attributes["comment"];
                            if (xmlAttr == null)
                                cparam.Comment = "";
                            else
                                cparam.Comment = xmlAttr.Value;

                            cmeth.Parameters.Add(cparam.Name, cparam);
                        }
                    }

                    if (myClass != null)
                    {
                        xmlAttr = method.Attributes["modifier"];

                        ClonFunction fn = myClass.FindFunction(cmeth);

                        // A binding is made only when the class has none yet for this method. An
                        // existing one, for example an import made through an interface's inherits
                        // attribute, is left as it is, and this element's modifier and target are
                        // then ignored.
                        if (fn == null)
                        {
                            XmlNode nT = method.Attributes["target"];
                            fn = IsolateFunction(
                                myClass, 
                                cmeth,
                                NotifiedFunction(
                                    (nT == null)
                                        ?
                                            myClass.Name + "__" + cmeth.Name
                                        :
                                            nT.Value
                                    ),
                                (xmlAttr != null) ? xmlAttr.Value : null
                                );

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a vector tag onto the pointer macros that are appended directly after a type. "val"
        /// gives the value macro, "ref" and "out" give one pointer, "dbl" gives two, and anything
        /// else, null included, gives nothing. For example, type int with vector ref and name n is
        /// written as "int __ZALBEVIA_PTR n", because the result already starts with a space.
        /// </summary>
        public string DecodeVector(string vector)
        {
            if (vector == "val")
            {
                return " __ZALBEVIA_VAL";
            }
            else if (vector == "ref")
            {
                return " __ZALBEVIA_PTR";
            }
            else if (vector == "dbl")
            {
                return " __ZALBEVIA_PTR __ZALBEVIA_PTR";
            }
            else if (vector == "out")
            {
                return " __ZALBEVIA_PTR";
            }

            return "";
        }

        /// <summary>
        /// Writes one function in the marked layout that ParseTxt reads back: function, comment,
        /// locals and text sections. The modifier comes from the owning class's binding for the
        /// method. Nothing is written for functions owned by a global class or for bindings whose
        /// modifier counts as an import.
        /// </summary>
        public void GenerateFunction(CidlFunction myFunction, bool exclude)
        {
            CidlMethod myMethod = myFunction.Method;
            
            string modifier = (myFunction.Class != null && myMethod != null)
                        ? myFunction.Class.FindFunction(myMethod).Modifier
                        :
                            null;
            
            // exclude=false writes the functions bound to a method; exclude=true writes the
            // unbound ones wrapped in zalbevia:exclude comments, so their bodies survive a reverse run
            // without being compiled.
            if ((myMethod != null && !exclude) || (myMethod == null && exclude))
            {
                // A function with no owning class still passes this check, so a function defined
                // only by text or by an odl function element is written in the exclude pass.
                if (myFunction.Class == null || myFunction.Class.Global == false)
                {
                    if (!CidlKnownModifiers.IsImport(modifier))
                    {
                        HeaderWriter.WriteLine("");
                        HeaderWriter.WriteLine("//<zalbevia:function name=\"{0}\">", myFunction.Name);
                        // The comment section lists the function name and, for bound functions,
                        // each parameter as name, vector and type; ParseTxt skips everything
                        // between these two markers.
                        HeaderWriter.WriteLine("/*<zalbevia:comment>");
                        HeaderWriter.WriteLine("");
                        HeaderWriter.WriteLine("    {0}", myFunction.Name);
                        if (myMethod != null)
                        {
                            foreach (CidlParameter param in myMethod.Parameters)
                            {
                                HeaderWriter.WriteLine("        {0} - {1} {2}", param.Name, param.Vector, param.Type);
                            }
                        }
                        HeaderWriter.WriteLine("");
                        HeaderWriter.WriteLine("  </zalbevia:comment>*/");

                        if (exclude)
                        {
                            HeaderWriter.WriteLine("/*<zalbevia:exclude>");
                        }
                        
                        // The return type is the method's type, or VNPIVOID for an unbound
                        // function. The first parameter _object is typed from the owning
                        // category's this-type; a class with no category gives VNPIVOID
                        // __ZALBEVIA_PTR, and no class at all gives VNPIVOID.
                        HeaderWriter.Write("{0} __ZALBEVIA_CALLTYPE {1}({2} __ZALBEVIA_VAL _object",
                            (myMethod == null) ? "VNPIVOID" : myMethod.Type,
                            myFunction.Name,
                            (myFunction.Class == null) ? "VNPIVOID"
                                : (myFunction.Class.Category == null) ? "VNPIVOID __ZALBEVIA_PTR" : myFunction.Class.Category.GetThisType());

                        if (myMethod != null)
                        {
                            foreach (CidlParameter param in myMethod.Parameters)
                            {
                                string vec = DecodeVector(param.Vector);
                                HeaderWriter.Write(", {0}{1} {2}", param.Type, vec, param.Name);
                            }
                        }
                        HeaderWriter.WriteLine(")");
                        HeaderWriter.WriteLine("{");

                        if (myMethod != null)
                        {
                            // Unless the modifier is shared, the body declares a typed local named
                            // object and later assigns it from the cast _object.
                            if (!CidlKnownModifiers.IsShared(modifier))
                            {
                                HeaderWriter.WriteLine("\t{0} __ZALBEVIA_PTR object;", myFunction.Class.Name);
                                HeaderWriter.WriteLine("");
                            }
                        }

                        // Locals are written one per line as type, decoded vector and name, which
                        // is the form that ParseTxt splits at the first space.
                        HeaderWriter.WriteLine("//<zalbevia:locals>");

                        foreach (CidlMember Member in myFunction.Locals)
                        {
                            HeaderWriter.WriteLine("\t{0}{1} {2};",
                                Member.Type,
                                DecodeVector(Member.Vector),
                                Member.Name
                                );
                        }

                        HeaderWriter.WriteLine("//</zalbevia:locals>");

                        HeaderWriter.WriteLine("");

                        if (myMethod != null)
                        {
                            // Only methods whose return type is exactly VNPIRESULT get the pointer
                            // assertion on _object.
                            if (myMethod.Type == "VNPIRESULT")
                            {
                                HeaderWriter.WriteLine("\tVNPIASSERT(ISVNPINULL(_object), ZALBEVIA_E_POINTER);");
                                HeaderWriter.WriteLine("");
                            }

                            if (!CidlKnownModifiers.IsShared(modifier))
                            {
                                HeaderWriter.WriteLine("\tobject = ({0} __ZALBEVIA_PTR)_object;", myFunction.Class.Name);
                                HeaderWriter.WriteLine("");
                            }
                        }

                        HeaderWriter.WriteLine("//<zalbevia:text>");

                        // Stored entries replace the default body completely, so text that was
                        // recovered once is written back unchanged on the next completion run.
                        if (myFunction.Entries.Count > 0)
                        {
                            foreach (CidlEntry Entry in myFunction.Entries)
                            {
                                HeaderWriter.WriteLine("{0}", Entry.Text);
                            }
                        }
                        else
                        {
                            HeaderWriter.WriteLine("\t// TODO: Add your implementation code here");
                            HeaderWriter.WriteLine("");
                            HeaderWriter.WriteLine("\treturn ZALBEVIA_S_DONE;");
                        }

                        HeaderWriter.WriteLine("//</zalbevia:text>");
                        // The closing brace is written outside the text markers, so ParseTxt does
                        // not record it as a body line.
                        HeaderWriter.WriteLine("};");

                        if (exclude)
                        {
                            HeaderWriter.WriteLine("  </zalbevia:exclude>*/");
                        }

                        HeaderWriter.WriteLine("//</zalbevia:function>");
                        HeaderWriter.WriteLine("");
                    }
                }
            }
        }

        /// <summary>
        /// Writes every function twice over: first the pass for functions bound to a method, then
        /// the exclude pass for unbound ones. Because GenerateFunction picks by method presence,
        /// each function is written in at most one of the two passes.
        /// </summary>
        public void GenerateTxt()
        {
            
            foreach (CidlFunction fn in Functions)
            {
                GenerateFunction(fn, false);
            }

            HeaderWriter.WriteLine();

            foreach (CidlFunction fn in Functions)
            {
                GenerateFunction(fn, true);
            }
            HeaderWriter.WriteLine();
        }

    /// <summary>
    /// Writes a struct typedef for each class whose Global flag equals global and whose modifier
    /// fits the filter. A null filter admits classes whose modifier IsPublic accepts; any other
    /// filter needs an exact match. A class Foo with no struct attribute gives "typedef struct
    /// _s_Foo Foo;".
    /// </summary>
    private void GenClassFwds(bool global, string modifier)
        {
            foreach (CidlClass cls in Classes)
            {
                if (cls.Global == global)
                {
                    if(!((modifier == null && CidlKnownModifiers.IsPublic(cls.Modifier)) || (cls.Modifier == modifier)))
					{
						continue;
					}

                        HeaderWriter.WriteLine("typedef struct {0} {1};",
                            (cls.Struct != null && cls.Struct.Length > 0)
                                ?
                                    cls.Struct
                                :
                                    "_s_" + cls.Name
                                ,
                            cls.Name
                            );
                }
            }
            HeaderWriter.WriteLine();
        }

        /// <summary>
        /// Writes the full struct for each class that passes the same filter as GenClassFwds. With
        /// g_Explicit set, a categorised class starts with a root member of its category's root
        /// type, and the members follow, base-class members first.
        /// </summary>
        public void GenClassDefs(bool global, string modifier)
        {
            foreach (CidlClass cls in Classes)
            {
                if (cls.Global == global)
                {
                    if(!((modifier == null && CidlKnownModifiers.IsPublic(cls.Modifier)) || (cls.Modifier == modifier)))
					{
						continue;
					}

                        // The doubled braces in the format string produce a single literal brace
                        // in the output.
                        HeaderWriter.WriteLine("typedef struct {0} {{",
                            (cls.Struct != null && cls.Struct.Length > 0)
                                ?
                                    cls.Struct
                                :
                                    "_s_" + cls.Name
                                );

                        if (g_Explicit && cls.Category != null)
                        {
                            HeaderWriter.WriteLine("    _root_{0} root;", cls.Category.Name);
                        }

                        GenerateHdrMembers(cls);

                        HeaderWriter.WriteLine("}} {0};", cls.Name);
                        HeaderWriter.WriteLine();
                }
            }
        }

        /// <summary>
        /// With publics false, GenClassFwds and GenClassDefs use the filter "hidden", and only
        /// prototypes whose binding modifier is not public are written. With publics true, the
        /// filter is null, so classes that IsPublic accepts are written, together with the
        /// prototypes whose modifier is public.
        /// </summary>
        public void GenerateFwd(bool publics)
        {
            string modifier = publics ? null : "hidden";

            GenClassFwds(false, modifier);
            GenClassDefs(false, modifier);

            foreach (CidlFunction fn in Functions)
            {
                CidlMethod method = fn.Method;
                
                if (method != null)
                {
                    // The modifier is read from the function's owning class, so a function reused
                    // by several classes is judged by the binding of its first binder.
                    string LModifier = fn.Class.FindFunction(method).Modifier;

                    if (fn.Class != null && fn.Class.Global == false)
                    {
                        // A null modifier counts as not public, so a method with no modifier at
                        // all gets its prototype in the hidden pass that /f produces and not in
                        // the public pass run by GenerateHdr.
                        if (publics == (LModifier != null && CidlKnownModifiers.IsPublic(LModifier)))
                        {
                            if (LModifier == null || !CidlKnownModifiers.IsImport(LModifier))
                            {
                                HeaderWriter.Write("{0} __ZALBEVIA_CALLTYPE {1}( {2} __ZALBEVIA_VAL Object", method.Type, fn.Name,
                                    (fn.Class.Category == null) ? "VNPIVOID __ZALBEVIA_PTR" : fn.Class.Category.GetThisType());

                                foreach (CidlParameter param in method.Parameters)
                                {
                                    string vec = DecodeVector(param.Vector);
                                    HeaderWriter.Write(", {0}{1} {2}", param.Type, vec, param.Name);
                                }

                                HeaderWriter.WriteLine(");");
                            }
                        }
                    }
                }
            }

            HeaderWriter.WriteLine();
        }

        /// <summary>
        /// Writes the header for odl models in a fixed order: ctbl externs for non-native
        /// categories, odl typedefs, itbl externs, public forward declarations and prototypes, then
        /// the _ITBL__, ITBL__, CLID__ and CONSTRUCT_ROOT_ macros. Only non-global classes appear.
        /// </summary>
        public void GenerateHdr()
        {
            foreach (CidlCategory category in Categories)
            {
                if (!category.Native)
                {
                    // Each non-native category gets a ctbl array, defined by GenerateImp, in which
                    // objects find their itbl by class id.
                    HeaderWriter.WriteLine("extern const _itbl_{0} __ZALBEVIA_PTR ctbl_{0}[];", category.Name);
                }
            }

            foreach (CidlMember member in TypeDefs)
            {
                if (member.Vector == "odl")
                {
                    WriteForwardTypeDef(HeaderWriter, member.Name, member.Type);
                } 
            }

            foreach (CidlClass cls in Classes)
            {
                if (cls.Global == false && cls.Category != null)
                {
                    HeaderWriter.WriteLine("extern const _itbl_{0} itbl_{1};", cls.Category.Name, cls.Name);
                }
            }

            HeaderWriter.WriteLine();

            GenerateFwd(true);

            // The DIRECT_ITBL and EXTERN_ITBL blocks are written only when at least one category
            // contains a non-global class, so a model without one gets no empty conditional
            // blocks.
            bool someone = false;

            foreach (CidlCategory category in Categories)
            {
                foreach (CidlClass cls in category.Classes)
                {
                    if (!cls.Global)
                    {
                        HeaderWriter.WriteLine("#define _ITBL__{0} &itbl_{0}", cls.Name);
                        someone = true;
                    }
                }
            }

            if (someone)
            {
                HeaderWriter.WriteLine();
                // Under DIRECT_ITBL, ITBL__ names the itbl object's address directly; under
                // EXTERN_ITBL, it calls the get_itbl function that GenerateImp defines.
                HeaderWriter.WriteLine("#ifdef DIRECT_ITBL");
                
                foreach (CidlCategory category in Categories)
                {
                    foreach (CidlClass cls in category.Classes)
                    {
                        if (!cls.Global)
                        {
                            HeaderWriter.WriteLine("#define ITBL__{0} &itbl_{0}", cls.Name);
                        }
                    }
                }

                HeaderWriter.WriteLine("#endif");

                HeaderWriter.WriteLine();
                HeaderWriter.WriteLine("#ifdef EXTERN_ITBL");

                foreach (CidlCategory category in Categories)
                {
                    foreach (CidlClass cls in category.Classes)
                    {
                        if (!cls.Global)
                        {
                            HeaderWriter.WriteLine("{0} __ZALBEVIA_CALLTYPE get_itbl_{1}();",
                                category.GetThisItbl(false),
                                cls.Name);
                        }
                    }
                }

                HeaderWriter.WriteLine();

                foreach (CidlCategory category in Categories)
                {
                    foreach (CidlClass cls in category.Classes)
                    {
                        if (!cls.Global)
                        {
                            HeaderWriter.WriteLine("#define ITBL__{0} get_itbl_{0}()", cls.Name);
                        }
                    }
                }

                HeaderWriter.WriteLine("#endif");
            }

            HeaderWriter.WriteLine();

            foreach (CidlCategory category in Categories)
            {
                foreach (CidlClass cls in category.Classes)
                {
                    // Only classes with a positive class id get a CLID__ constant, which matches
                    // the classes that GenerateImp places into the ctbl array.
                    if (!cls.Global && cls.ClassId > 0)
                    {
                        HeaderWriter.WriteLine("#define CLID__{0} {1}", cls.Name, cls.ClassId);
                    }
                }
            }

            HeaderWriter.WriteLine();

            foreach (CidlClass cls in Classes)
            {
                if(cls.Category != null && !cls.Global)
                {
                    // With g_Explicit set, native categories get no CONSTRUCT_ROOT macro; the root
                    // is then the struct's first member, which GenClassDefs writes.
                    if (cls.Category.Native)
                    {
                        if (!g_Explicit)
                        {
                            // The [-1] index addresses the root stored immediately before the
                            // object pointer, which is where the itbl pointer is kept when
                            // g_Explicit is off.
                            HeaderWriter.WriteLine("#define CONSTRUCT_ROOT_{0}(p) (({1})(p))[-1].itbl = ITBL__{0}", cls.Name,
                                cls.Category.GetThisType(true));
                        }
                    }
                    else
                    {
                        if (g_Explicit)
                        {
                            HeaderWriter.WriteLine("#define CONSTRUCT_ROOT_{0}(p) (p)->clid = CLID__{0}", cls.Name);
                        }
                        else
                        {
                            HeaderWriter.WriteLine("#define CONSTRUCT_ROOT_{0}(p) (({1})(p))[-1].clid = CLID__{0}", cls.Name, 
                                cls.Category.GetThisType(true));
                        }
                    }
                }
            }
            
            HeaderWriter.WriteLine();
        }

        /// <summary>
        /// Writes the base class's members before the class's own, recursing up the inheritance
        /// chain, so a derived struct begins with the same member layout as each of its bases.
        /// </summary>
        public void GenerateHdrMembers(CidlClass myClass)
        {
            if (myClass.Inherits != null)
            {
                GenerateHdrMembers(myClass.Inherits);
            }

            foreach (CidlMember Member in myClass.Members)
            {
                HeaderWriter.WriteLine("    {0}{1} {2};",
                    Member.Type,
                    DecodeVector(Member.Vector),
                    Member.Name
                    );
            }
        }

        /// <summary>
        /// Writes the implementation tables for non-global classes: a static vtable for each
        /// interface the class implements itself, an itbl initializer for each categorised class, a
        /// ctbl array for each non-native category, and a get_itbl function for each class that a
        /// category contains.
        /// </summary>
        public void GenerateImp()
        {
            bool first;
                       
            foreach (CidlClass cls in Classes)
            {
                if (!cls.Global)
                {
                    foreach (ClonInterface intf in cls.Interfaces)
                    {
                        if (intf.Target == null)
                        {
                            // Interfaces that have a Target get no vtable of their own; their
                            // slots are taken from the target's vtable in the itbl below.
                            HeaderWriter.WriteLine("static const _vtbl_{0} vtbl_{1}_{0} = {{", intf.Master.Name, cls.Name);

                            first = true;

                            // first starts true, so only the first entry of the whole vtable,
                            // including entries from base interfaces, is written without a leading
                            // comma.
                            GenImpMethods(cls, intf.Master, ref first);
                            
                            HeaderWriter.WriteLine("};");
                            HeaderWriter.WriteLine();
                        }
                    }

                    if (cls.Category != null)
                    {
                        // The initializer order is size, base itbl, init and kill, and then one
                        // slot per category interface. This is the same field order that
                        // GenIdlCategory declares in the _itbl struct.
                        HeaderWriter.WriteLine("const _itbl_{0} itbl_{1} = {{", cls.Category.Name, cls.Name);

                        HeaderWriter.WriteLine("  {0} sizeof({1})", " ", cls.Name);

                        if (cls.Inherits != null)
                            HeaderWriter.WriteLine("  {0} _ITBL__{1}", ",", cls.Inherits.Name);
                        else
                            HeaderWriter.WriteLine("  {0} VNPINULL", ",");

                        // Init and kill functions are looked up under fixed keys in the class's
                        // bindings; when a key is absent its slot is written as VNPINULL.
                        if (cls.Functions.ContainsKey("NULL..init"))
                            HeaderWriter.WriteLine("  {0} {1}", ",", (cls.Functions["NULL..init"] as ClonFunction).Function.Name);
                        else
                            HeaderWriter.WriteLine("  {0} VNPINULL", ",");
                        
                        if (cls.Functions.ContainsKey("NULL..kill"))
                            HeaderWriter.WriteLine("  {0} {1}", ",", (cls.Functions["NULL..kill"] as ClonFunction).Function.Name);
                        else
                            HeaderWriter.WriteLine("  {0} VNPINULL", ",");

                        // The size line opened the initializer, so every interface slot starts
                        // with a comma.
                        first = false;

                        foreach (CidlInterface intf in cls.Category.Interfaces)
                        {
                            string delimiter;

                            if (first)
                            {
                                first = false;
                                delimiter = " ";
                            }
                            else
                            {
                                delimiter = ",";
                            }

                            // The class may not implement every interface of its category; the
                            // missing ones get VNPINULL so that the positions of the remaining
                            // slots still line up with the struct.
                            ClonInterface lin =
                                (ClonInterface)cls.Interfaces[intf.Name];

                            if (lin == null)
                            {
                                HeaderWriter.WriteLine("  {0} VNPINULL", delimiter);
                            }
                            else 
                            {
                                if (lin.Target == null)
                                {
                                    HeaderWriter.WriteLine("  {0} &vtbl_{1}_{2}", delimiter, cls.Name, intf.Name);
                                }
                                else
                                {
                                    int delta = 0;
                                    // A negative result writes VNPINULL. Otherwise the expression
                                    // treats the target vtable as an array of pointers and adds
                                    // offs to it, so offs counts pointer-sized slots; an offs of 3
                                    // points three function slots into vtbl_Class_Target.
                                    int offs = lin.Target.OffsetInterface(intf, ref delta);
                                    if (offs < 0)
                                    {
                                        HeaderWriter.WriteLine("  {0} VNPINULL", delimiter);
                                    }
                                    else
                                    {
                                        HeaderWriter.WriteLine(
                                            "  {0} (_vtbl_{1} __ZALBEVIA_PTR)((VNPIVOID __ZALBEVIA_PTR __ZALBEVIA_PTR)&vtbl_{2}_{3} + {4})",
                                            delimiter,
                                            intf.Name,
                                            cls.Name,
                                            lin.Target.Name,
                                            offs
                                            );
                                    }
                                }
                            }
                        }
                        
                        HeaderWriter.WriteLine("};");
                    }

                    HeaderWriter.WriteLine();
                }
            }

            foreach (CidlCategory category in Categories)
            {
                if (!category.Native)
                {
                    // The ctbl array is indexed by class id and padded with nulls. Class ids 2 and
                    // 5, for example, give six entries, where indexes 0, 1, 3 and 4 are VNPINULL.
                    // A later class with the same id replaces the earlier one, and classes without
                    // a positive id are left out.
                    ArrayList Items = new ArrayList();
                    
                    foreach (CidlClass cls in category.Classes)
                    {
                        if (!cls.Global && cls.ClassId > 0)
                        {
                            while (cls.ClassId >= Items.Count)
                                Items.Add(null);

                            Items[cls.ClassId] = cls;
                        }
                    }
                    
                    first = true;
                    HeaderWriter.WriteLine("const _itbl_{0} __ZALBEVIA_PTR ctbl_{0}[] = {{", category.Name);

                    for (int i = 0; i < Items.Count; i++)
                    {
                        string delimiter;

                        if (first)
                        {
                            first = false;
                            delimiter = " ";
                        }
                        else
                        {
                            delimiter = ",";
                        }

                        CidlClass cls = Items[i] as CidlClass;
                        
                        if (cls != null)
                        {
                            HeaderWriter.WriteLine("  {0} &itbl_{1}", delimiter, cls.Name);
                        }
                        else
                        {
                            HeaderWriter.WriteLine("  {0} VNPINULL", delimiter);
                        }
                    }

                    HeaderWriter.WriteLine("};");

                    HeaderWriter.WriteLine();
                }
            }

            // Each non-global class in a category gets an accessor returning its itbl address
            // through _ITBL__, which is what ITBL__ expands to when EXTERN_ITBL is defined.
            foreach (CidlCategory category in Categories)
            {
                foreach (CidlClass cls in category.Classes)
                {
                    if (!cls.Global)
                    {
                        HeaderWriter.WriteLine("{0} __ZALBEVIA_CALLTYPE get_itbl_{1}()", category.GetThisItbl(false), cls.Name);
                        HeaderWriter.WriteLine("{");
                        HeaderWriter.WriteLine("\treturn _ITBL__{0};", cls.Name);
                        HeaderWriter.WriteLine("}");
                        HeaderWriter.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// first is shared by reference across the recursion, so only the very first entry of the
        /// whole vtable has no leading comma.
        /// </summary>
        public void GenImpMethods(CidlClass myClass, CidlInterface myInterface, ref bool first)
        {
            // Base interfaces are written first, in the same order that GenIdlMethods uses for the
            // vtable struct, so each function lands in the slot declared for its method.
            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    GenImpMethods(myClass, nI, ref first);
                }
            }

            foreach (CidlMethod nM in myInterface.Methods)
            {
                string delimiter;

                // The class is expected to hold a binding for every method reached here; a binding
                // whose Function is null writes VNPINULL for that slot.
                CidlFunction fn = myClass.FindFunction(nM).Function;

                if (first)
                {
                    first = false;
                    delimiter = " ";
                }
                else
                    delimiter = ",";

                if (fn == null)
                {
                    HeaderWriter.WriteLine("  {0} VNPINULL", delimiter);
                }
                else
                {
                    HeaderWriter.WriteLine("  {0} {1}", delimiter, fn.Name);
                }
            }
        }

        /// <summary>
        /// Writes a typedef inside its own guard, so several generated headers can declare the same
        /// name without a duplicate typedef. Note the argument order: the format puts the type
        /// before the name, so name Foo with type "struct _s_Foo" gives "typedef struct _s_Foo
        /// Foo;".
        /// </summary>
        private void WriteForwardTypeDef(StreamWriter writer, string name, string type)
        {
            writer.WriteLine("#ifndef __{0}_FWD_DEFINED__", name);
            writer.WriteLine("#define __{0}_FWD_DEFINED__", name);
            writer.WriteLine("typedef {1} {0};", name, type);
            writer.WriteLine("#endif \t/* __{0}_FWD_DEFINED__ */", name );
            writer.WriteLine();
        }	

        /// <summary>
        /// Writes the declarations for idl-only models in dependency order: modifier macros,
        /// category typedefs, guarded typedefs, vtable forward typedefs, vtable structs, category
        /// itbl and root structs, Q__ and I__ macros, and finally the struct definitions of global
        /// classes.
        /// </summary>
        public void GenerateIdl()
        {
            // The modifier macros sit inside one shared guard, so several generated headers
            // included together define them once; with these definitions __ZALBEVIA_VAL expands to
            // nothing and __ZALBEVIA_PTR to a star.
            HeaderWriter.WriteLine("#ifndef __ZALBEVIA_TYPE_MODIFIERS_FWD_DEFINED__");
            HeaderWriter.WriteLine("#define __ZALBEVIA_TYPE_MODIFIERS_FWD_DEFINED__");
			HeaderWriter.WriteLine("#define VNPIVOID void");
			HeaderWriter.WriteLine("#define VNPINULL NULL");		
			HeaderWriter.WriteLine("#define __ZALBEVIA_PTR *");
			HeaderWriter.WriteLine("#define __ZALBEVIA_REF &");
			HeaderWriter.WriteLine("#define __ZALBEVIA_VAL");
            HeaderWriter.WriteLine("#endif \t/* __ZALBEVIA_TYPE_MODIFIERS_FWD_DEFINED__ */");
            HeaderWriter.WriteLine();

            foreach (CidlCategory category in Categories)
            {
                HeaderWriter.WriteLine("typedef struct _s_itbl_{0} _itbl_{0};", category.Name);
                HeaderWriter.WriteLine("typedef struct _s_root_{0} _root_{0};", category.Name);
            }

            HeaderWriter.WriteLine();

            // In explicit layout, the category's Type and Itbl attributes become typedef aliases
            // for its this-type and itbl type; empty or missing attributes write nothing.
            if (g_Explicit)
            {
                foreach (CidlCategory category in Categories)
                {
                    if(category.Type != null && category.Type.Length > 0)
                    {
                        WriteForwardTypeDef(HeaderWriter, category.Type, category.GetThisType(true));
                    }
                }

                foreach (CidlCategory category in Categories)
                {
                    if (category.Itbl != null && category.Itbl.Length > 0)
                    {
                        WriteForwardTypeDef(HeaderWriter, category.Itbl, category.GetThisItbl(true));
                    }
                }
            }

            foreach (CidlMember member in TypeDefs)
            {
                if (member.Vector == "idl")
                {
                    WriteForwardTypeDef(HeaderWriter, member.Name, member.Type);
                }
            }
            
            // Global classes get a guarded forward typedef here, and their full struct definitions
            // follow at the end of GenerateIdl.
            foreach (CidlClass cls in Classes)
            {
                if (cls.Global)
                {
                    WriteForwardTypeDef(HeaderWriter, cls.Name,
                        "struct " + ((cls.Struct != null && cls.Struct.Length > 0)
                            ?
                                cls.Struct
                            :
                                "_s_" + cls.Name));
                }
            }

            HeaderWriter.WriteLine();

            // Every vtable type is forward-declared before any struct is written, including those
            // of interfaces that GenIdlInterface later skips.
            foreach (CidlInterface intf in Interfaces)
            {
                HeaderWriter.WriteLine("typedef struct _s_vtbl_{0} _vtbl_{0};", intf.Name);
            }

            HeaderWriter.WriteLine();

            foreach (CidlInterface intf in Interfaces)
            {
                GenIdlInterface(intf);
            }

            HeaderWriter.WriteLine();

            foreach (CidlCategory category in Categories)
            {
                GenIdlCategory(category);
            }

            HeaderWriter.WriteLine();

            // The Q__ macro fetches an interface's vtable from an object. Native categories read
            // it through the itbl pointer in the root, while non-native ones index the ctbl array
            // by the root's clid. For interface IFoo in non-native category Cat in explicit
            // layout, this gives "#define Q__IFoo(p) (ctbl_Cat[(p)->clid]->IFoo)".
            foreach (CidlInterface intf in Interfaces)
            {
                if (intf.Category != null)
                {
                    if (intf.Category.Native)
                    {
                        if (g_Explicit)
                        {
                            HeaderWriter.WriteLine("#define T__{0}(i) ((i)->{0})", intf.Name);
                            HeaderWriter.WriteLine("#define Q__{0}(p) ((p)->itbl->{0})", intf.Name);
                        }
                        else
                        {
                            // Without explicit layout, the root is read just before the object,
                            // through the [-1] index of a pointer cast to the category's root
                            // pointer type.
                            HeaderWriter.WriteLine("#define Q__{0}(p) ((({1})(p))[-1].itbl->{0})", intf.Name, intf.Category.GetThisType(true));
                        }
                    }
                    else
                    {
                        if (g_Explicit)
                        {
                            HeaderWriter.WriteLine("#define Q__{0}(p) (ctbl_{1}[(p)->clid]->{0})", intf.Name, intf.Category.Name);
                        }
                        else
                        {
                            HeaderWriter.WriteLine("#define Q__{0}(p) (ctbl_{1}[(({2})(p))[-1].clid]->{0})", intf.Name, intf.Category.Name, intf.Category.GetThisType(true));
                        }
                    }
                }
            }

            HeaderWriter.WriteLine();

            foreach (CidlInterface i in Interfaces)
            {
                HeaderWriter.WriteLine("#define I__{0} const _vtbl_{0} __ZALBEVIA_PTR", i.Name);
            }

            HeaderWriter.WriteLine();

            // The null filter writes only global classes that IsPublic accepts, since GenClassDefs
            // matches the modifier this way.
            GenClassDefs(true, null);

        }

        /// <summary>
        /// Writes a category's itbl struct and its root struct. The itbl fields come first: size,
        /// base, init and kill, followed by one vtable pointer per interface in the category's
        /// order, which is the order GenerateImp fills them in.
        /// </summary>
        public void GenIdlCategory(CidlCategory myCategory)
        {
            HeaderWriter.WriteLine("typedef struct _s_itbl_{0} {{", myCategory.Name);
            HeaderWriter.WriteLine("    const VNPINUMBER __size;");
            HeaderWriter.WriteLine("    const {0} __base;", myCategory.GetThisItbl(false));
            HeaderWriter.WriteLine("   VNPIRESULT ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR __init )( {0} __ZALBEVIA_VAL Object );",
                myCategory.GetThisType());
            HeaderWriter.WriteLine("   VNPIRESULT ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR __kill )( {0} __ZALBEVIA_VAL Object );",
                myCategory.GetThisType());

            foreach (CidlInterface intf in myCategory.Interfaces)
            {
                HeaderWriter.WriteLine("    const _vtbl_{0} __ZALBEVIA_PTR {0};", intf.Name);
            }
            HeaderWriter.WriteLine("}} _itbl_{0};", myCategory.Name);
            HeaderWriter.WriteLine();

            HeaderWriter.WriteLine("typedef struct _s_root_{0} {{", myCategory.Name);

            // The root holds an itbl pointer for a native category and a class id for any other,
            // which matches how the Q__ and CONSTRUCT_ROOT macros reach it.
            if (myCategory.Native)
            {
                HeaderWriter.WriteLine("    {0} __ZALBEVIA_VAL itbl;", myCategory.GetThisItbl(false));
            }
            else
            {
                HeaderWriter.WriteLine("    VNPINUMBER __ZALBEVIA_VAL clid;");
            }
            
            HeaderWriter.WriteLine("}} _root_{0};", myCategory.Name);
        }

        /// <summary>
        /// Writes one vtable struct per categorised interface, with its bases' structs written
        /// first. Busy is set before the recursion and never cleared, so an interface reached again
        /// as the base of another interface, or through an inheritance cycle, is written only once
        /// per run.
        /// </summary>
        public void GenIdlInterface(CidlInterface myInterface)
        {
            if (myInterface.Category == null)
                return;

            if (myInterface.Busy)
                return;

            myInterface.Busy = true;

            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    GenIdlInterface(nI);
                }
            }

            HeaderWriter.WriteLine("typedef struct _s_vtbl_{0} {{", myInterface.Name);
            GenIdlMethods(myInterface, myInterface.Category);
            HeaderWriter.WriteLine("}}  _vtbl_{0};", myInterface.Name);

            HeaderWriter.WriteLine();
        }

        public void GenIdlMethods(CidlInterface myInterface, CidlCategory myCategory)
        {
            // Base methods are written first, so a derived vtable starts with its bases' slots;
            // GenerateImp fills the slots in the same order. A base in no category takes
            // myCategory, the category of the interface that inherits it.
            if (myInterface.Category != null)
                myCategory = myInterface.Category;

            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    GenIdlMethods(nI, myCategory);
                }
            }

            foreach (CidlMethod method in myInterface.Methods)
            {
                {
                    // Every slot takes the category's this-type as its object parameter, followed
                    // by the method's parameters with their decoded vectors.
                    HeaderWriter.Write("   {0} ( __ZALBEVIA_CALLTYPE __ZALBEVIA_PTR {1} )( {2} __ZALBEVIA_VAL Object", 
                        method.Type, 
                        method.Name, 
                        myCategory.GetThisType());
                
                    foreach (CidlParameter parameter in method.Parameters)
                    {
                        string vec = DecodeVector(parameter.Vector);
                        HeaderWriter.Write(", {0}{1} {2}", parameter.Type, vec, parameter.Name);
                    }
                
                    HeaderWriter.WriteLine(");");
                }
            }
        }
    
        public void GenMacInterface(CidlInterface myInterface, CidlInterface myParent)
        {
            if (myInterface.Category == null)
                return;

            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    GenMacInterface(nI, myParent);
                }
            }

            foreach (CidlMethod method in myInterface.Methods)
            {

                HeaderWriter.Write("#define {0}__{1}(Object", myParent.Name, method.Name);

                foreach (CidlParameter parameter in method.Parameters)
                    HeaderWriter.Write(", {0}", parameter.Name);

                if (myInterface.Category.Native)
                {
                    if (g_Explicit)
                    {
                        HeaderWriter.Write(") ((p)->itbl->{0}->{1}({2}(Object)", myParent.Name, method.Name,
                            "&");
                    }
                    else
                    {
                        HeaderWriter.Write(") ((({2})(Object))[-1].itbl->{0}->{1}({3}(Object)", 
                            myParent.Name, method.Name, myInterface.Category.GetThisType(true),
                            "&");
                    }
                }
                else
                {
                    if (g_Explicit)
                    {
                        HeaderWriter.Write(") ctbl_{2}[(p)->clid]->{0}->{1}({4}(Object)", 
                            myParent.Name, method.Name, myInterface.Category.Name, myInterface.Category.GetThisType(true), "&");
                    }
                    else
                    {
                        HeaderWriter.Write(") ctbl_{2}[(({3})(Object))[-1].clid]->{0}->{1}({4}(Object)",
                            myParent.Name, method.Name, myInterface.Category.Name,
                            myInterface.Category.GetThisType(true), "&");
                    }
                }

                foreach (CidlParameter parameter in method.Parameters)
                    HeaderWriter.Write(", {0}", parameter.Name);

                HeaderWriter.WriteLine(")");
            }
        }

        /// <summary>
        /// Writes an odl template for the loaded model: the direct includes of the input file, the
        /// odl typedefs, and each non-global class with its attributes, interfaces, members and
        /// class-level methods. The result is in a form that LoadXml's odl branch can read back.
        /// </summary>
        public void GenerateOdlTempl()
        {
            //
            // include
            //

            foreach (CidlIncludeFile incl in IncludeFiles)
            {
                // Only level-1 entries are written, which are the files included directly by the
                // command-line file; deeper includes come back through those files. The include's
                // target name is written in place of the file name when one was given.
                if (incl.IncludeLevel == 1)
                {
                    TemplWriter.WriteStartElement("include");
                    TemplWriter.WriteAttributeString("file",
                        (incl.TargetName == null || incl.TargetName.Length < 1)
                            ?
                                incl.FileName
                            :
                                incl.TargetName);
                    TemplWriter.WriteEndElement();
                }
            }

            //
            // typedef
            //
            
            foreach (CidlMember member in TypeDefs)
            {
                if (member.Vector == "odl")
                {
                    TemplWriter.WriteStartElement("typedef");
                    TemplWriter.WriteAttributeString("name", member.Name);
                    TemplWriter.WriteAttributeString("type", member.Type);
                    TemplWriter.WriteEndElement();
                }
            }
            
            //
            // classes
            //

            foreach (CidlClass cls in Classes)
            {
                if (!cls.Global)
                {
                    TemplWriter.WriteStartElement("class");
                    TemplWriter.WriteAttributeString("name", cls.Name);
                
                    if(cls.Category != null)
                    {
                        TemplWriter.WriteAttributeString("category", cls.Category.Name);

                        // A class id is written only for a categorised class and only when it is
                        // positive, so the -1 default is not written back.
                        if (cls.ClassId > 0)
                        {
                            TemplWriter.WriteAttributeString("clid", cls.ClassId.ToString());
                        }
                    }
                
                    if (cls.Struct != null && cls.Struct.Length > 0)
                    {
                        TemplWriter.WriteAttributeString("struct", cls.Struct);
                    }
                
                    if (cls.Modifier != null && cls.Modifier.Length > 0)
                    {
                        TemplWriter.WriteAttributeString("modifier", cls.Modifier);
                    }
                
                    // The comment attribute is always written, as an empty string when the class
                    // had none.
                    TemplWriter.WriteAttributeString("comment", cls.Comment);
                
                    if (cls.Inherits != null)
                    {
                        TemplWriter.WriteAttributeString("inherits", cls.Inherits.Name);
                    }

                    // An interface that has a target is written with its name and target only. An
                    // interface the class implements itself lists a method element for every
                    // method, including those of its base interfaces.
                    foreach (ClonInterface myIf in cls.Interfaces)
                    {
                        if (myIf.Target == null)
                        {
                            TemplWriter.WriteStartElement("interface");
                            TemplWriter.WriteAttributeString("name", myIf.Master.Name);
                            GenTplMethods(cls, myIf.Master);
                            TemplWriter.WriteEndElement();
                        }
                        else
                        {
                            TemplWriter.WriteStartElement("interface");
                            TemplWriter.WriteAttributeString("name", myIf.Master.Name);
                            TemplWriter.WriteAttributeString("target", myIf.Target.Name);
                            TemplWriter.WriteEndElement();
                        }
                    }

                    foreach (CidlMember member in cls.Members)
                    {
                        TemplWriter.WriteStartElement("member");
                        TemplWriter.WriteAttributeString("name", member.Name);
                        TemplWriter.WriteAttributeString("type", member.Type);
                        if (member.Vector != null && member.Vector.Length > 0)
                        {
                            TemplWriter.WriteAttributeString("vector", member.Vector);
                        }
                        TemplWriter.WriteEndElement();
                    }

                    foreach (ClonFunction FN in cls.Functions)
                    {
                        // Only bindings for class-level methods are written here; interface
                        // methods are already listed under their interface elements by
                        // GenTplMethods.
                        if (FN.Function.Method.Interface == null)
                        {
                            TemplWriter.WriteStartElement("method");
                            TemplWriter.WriteAttributeString("name", FN.Function.Method.Name);
                            TemplWriter.WriteAttributeString("type", FN.Function.Method.Type);
                            if (FN.Modifier != null && FN.Modifier.Length > 0)
                            {
                                TemplWriter.WriteAttributeString("modifier", FN.Modifier);
                            }
                            TemplWriter.WriteAttributeString("target", FN.Function.Name);
                            TemplWriter.WriteAttributeString("comment", FN.Function.Comment);

                            foreach (CidlParameter param in FN.Function.Method.Parameters)
                            {
                                TemplWriter.WriteStartElement("parameter");
                                TemplWriter.WriteAttributeString("name", param.Name);
                                TemplWriter.WriteAttributeString("type", param.Type);
                                TemplWriter.WriteAttributeString("vector", param.Vector);
                                TemplWriter.WriteAttributeString("comment", param.Comment);
                                TemplWriter.WriteEndElement();
                            }

                            TemplWriter.WriteEndElement();
                        }
                    }
                    TemplWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Writes a method element for every method of the interface and its bases, bases first.
        /// The target is the bound function's name when there is one, and otherwise the default
        /// Class__method name, so a reload binds the methods to the same functions.
        /// </summary>
        public void GenTplMethods(CidlClass myClass, CidlInterface myInterface)
        {
            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    GenTplMethods(myClass, nI);
                }
            }

            foreach (CidlMethod method in myInterface.Methods)
            {
                TemplWriter.WriteStartElement("method");
                TemplWriter.WriteAttributeString("name", method.Name);
                
                ClonFunction FN = myClass.FindFunction(method);

                if (FN != null && FN.Function.Name != null && FN.Function.Name.Length > 0)
                {
                    TemplWriter.WriteAttributeString("target", FN.Function.Name);
                }
                else
                {
                    TemplWriter.WriteAttributeString("target", myClass.Name + "__" + method.Name);
                }
                
                if (FN != null && FN.Modifier != null && FN.Modifier.Length > 0)
                {
                    TemplWriter.WriteAttributeString("modifier", FN.Modifier);
                }

                TemplWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// For each non-global class, every base interface of each interface the class lists is
        /// given a wrapper on the class that targets the listing interface, unless the wrapper
        /// already has a target. A class listing IB, where IB inherits IA, thus gets an IA entry
        /// targeting IB, so that GenerateImp points the IA slot into IB's vtable.
        /// </summary>
        public void AdjustOdl()
        {
            foreach (CidlClass cls in Classes)
            {
                if (!cls.Global)
                {
                    // The clone is iterated because AdjustInterface adds entries to cls.Interfaces,
                    // and changing the collection while looping over it directly would break the
                    // enumeration.
                    foreach (ClonInterface us in cls.Interfaces.Clone())
                    {
                        foreach (CidlInterface nI in us.Master.Inherits)
                        {
                            if (nI != null)
                            {
                                AdjustInterface(cls, nI, us.Master);
                            }
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Targets myInterface, and every interface it inherits from, to myTarget. A Target already
        /// set by an explicit target attribute or by an earlier pass is kept. An interface the
        /// class also lists by itself without a target gets one here when it is a base of another
        /// listed interface, and GenerateImp then writes no separate vtable for it.
        /// </summary>
        public void AdjustInterface(CidlClass myClass, CidlInterface myInterface, CidlInterface myTarget)
        {
            ClonInterface intf = IsolatedInterface(myClass.Interfaces, myInterface.Name);

            if (intf.Target == null)
            {
                intf.Target = myTarget;
            }

            foreach (CidlInterface nI in myInterface.Inherits)
            {
                if (nI != null)
                {
                    AdjustInterface(myClass, nI, myTarget);
                }
            }
        }

        /// <summary>
        /// The sections ParseTxt can be in: outside any function, inside a function between
        /// sections, or inside its comment, locals or text block.
        /// </summary>
        private enum ParserState
        {
            Root,
            Function,
            FunctionComment,
            FunctionLocals,
            FunctionText
        }

        /// <summary>
        /// Reads a C file in the marked layout that GenerateFunction writes, one line at a time
        /// through a small state machine. It creates or extends a function for each function
        /// marker, records local declarations from the locals block, and records every line of the
        /// text block verbatim as an entry. Lines outside these sections, such as signatures,
        /// braces and exclude markers, are ignored, so excluded functions are recovered as well.
        /// </summary>
        public void ParseTxt(string fileName)
        {
            using FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            using StreamReader reader = new StreamReader(stream, Encoding.Default);

            string line;
            ParserState state = ParserState.Root;
            CidlFunction fnc = null;
            
            while ((line = reader.ReadLine()) != null)
            {
                if (state == ParserState.Root)
                {
                    // The name is the text between the first two quotes after "name"; a marker
                    // line //<zalbevia:function name="Foo__Bar"> gives the function Foo__Bar. A
                    // marker line without two quotes is ignored, and the parser stays at the root.
                    if (line.IndexOf("//<zalbevia:function") >= 0)
                    {
                        int pos = line.IndexOf("name");

                        if (pos >= 0)
                        {
                            pos = line.IndexOf("\"", pos + 1);
                            if (pos >= 0)
                            {
                                int pos2 = line.IndexOf("\"", pos + 1);
                                if (pos2 >= 0)
                                {
                                    string str = line.Substring(pos + 1, pos2 - pos - 1);
                                    fnc = NotifiedFunction(str);
                                    state = ParserState.Function;
                                    continue;
                                }
                            }
                        }
                    }
                }

                if (state == ParserState.Function)
                {
                    // The end-of-function marker returns to the root from between sections, so a
                    // new function marker is only looked for after the previous function has
                    // closed.
                    if (line.IndexOf("//</zalbevia:function") >= 0)
                    {
                        fnc = null;
                        state = ParserState.Root;
                        continue;
                    }
                    else if (line.IndexOf("<zalbevia:comment>") >= 0)
                    {
                        state = ParserState.FunctionComment;
                        continue;
                    }
                    else if (line.IndexOf("<zalbevia:locals>") >= 0)
                    {
                        state = ParserState.FunctionLocals;
                        continue;
                    }
                    else if (line.IndexOf("<zalbevia:text>") >= 0)
                    {
                        state = ParserState.FunctionText;
                        continue;
                    }
                }
 
               // Comment lines fall through to here and are ignored until the closing marker is
               // found, which returns the parser to the between-sections state.
               if ((state == ParserState.FunctionComment) && (line.IndexOf("</zalbevia:comment>") >= 0))
                {
                    state = ParserState.Function;
                }
                else if (state == ParserState.FunctionLocals)
                {
                    if (line.IndexOf("</zalbevia:locals>") >= 0)
                    {
                        state = ParserState.Function;
                        continue;
                    }

                    // A line such as "int a, b;" gives type int and the locals a and b. Each piece
                    // between semicolons is split at its first space, and a piece with no space in
                    // it, including the empty piece after the final semicolon, is skipped.
                    string lLine = line.Trim();

                    // The type is taken only up to the first space, so a pointer written as "int
                    // __ZALBEVIA_PTR p" gives type "int" and name "__ZALBEVIA_PTR p"; the vector is not
                    // recovered.
                    string[] declarations = lLine.Split(new char[]{';'});
                    
                    foreach (string T in declarations)
                    {
                        string TT = T.Trim();

                        int i = TT.IndexOf(" ");
                        if (i >= 0)
                        {
                            string tType = TT.Substring(0, i);
                            string tNames = TT.Substring(i + 1);
                            string[] names = tNames.Split( new char[]{ ',' } );
                            
                            foreach (string n in names)
                            {
                                fnc.Locals.Add(new CidlMember(n.Trim(), tType.Trim()));
                            }
                        }
                    }
                }
                else if (state == ParserState.FunctionText)
                {
                    // Each body line is kept with its original indentation, and the closing marker
                    // itself is not stored.
                    if (line.IndexOf("</zalbevia:text>") >= 0)
                    {
                        state = ParserState.Function;
                    }
                    else
                    {
                        fnc.Entries.Add(new CidlEntry(line));        
                    }
                }
            }
        }

    	/// <summary>
    	/// Writes each function with its locals and body lines under the odl root that Run opened.
    	/// Locals carry only name and type, because ParseTxt recovers no vector.
    	/// </summary>
    	public void GenerateFdl()
        {
            //
            // functions
            //

            foreach (CidlFunction fn in Functions)
            {
                TemplWriter.WriteStartElement("function");
                TemplWriter.WriteAttributeString("name", fn.Name);

                foreach (CidlMember l in fn.Locals)
                {
                    TemplWriter.WriteStartElement("local");
                    TemplWriter.WriteAttributeString("name", l.Name);
                    TemplWriter.WriteAttributeString("type", l.Type);
                    TemplWriter.WriteEndElement();
                }

                foreach (CidlEntry et in fn.Entries)
                {
                    TemplWriter.WriteStartElement("entry");
                    TemplWriter.WriteAttributeString("text", et.Text);
                    TemplWriter.WriteEndElement();
                }

                TemplWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Shared by every generator and true unless changed elsewhere. When set, the root is a
        /// named member at the start of each class struct, and the macros reach it through
        /// (p)-&gt;itbl or (p)-&gt;clid. When clear, the root sits just before the object and is
        /// reached through a [-1] index on a pointer of the category's root type.
        /// </summary>
        public static bool g_Explicit = true;

    }
}
