// Example host: does AutoCAD's part for the plug-in, on the AutoCAD stand-in. It opens a drawing,
// loads FundamentDims.Plugin.dll as NETLOAD would, then reads lines at a "Command:" prompt and
// raises Idle after each one, as AutoCAD goes idle between commands.
//   (NAME arg ...)   calls a LISP function: 1.5 is a real, "text" a string, (entlast) the last entity
//   NAME             runs a command
//   SETVAR name value, OPEN name, LIST, COGO x y z   the host's own part
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FundamentDims.Example
{
    /// <summary>
    /// Runs the plug-in without AutoCAD. NetLoad fills the two lookup tables from the plug-in's
    /// attributes. Run then handles each line typed at the prompt: parenthesised input goes to
    /// CallLisp, and anything else goes to a host command or a registered command.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Numbers typed at the prompt and numbers printed back always use a dot as the decimal
        /// separator, whatever the machine's culture, so "1.5" parses the same everywhere.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Maps each LispFunction global name to its method, ignoring case as AutoLISP does.
        /// NetLoad fills it, and a later method with the same name replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> LispFunctions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Does the same for CommandMethod names. Run looks here only after checking the host's own
        /// words, so a plug-in command named LIST is never reached. One named SETVAR, OPEN or COGO
        /// is reached only when the word count differs from the host's form.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A drawing is opened before the plug-in loads, so MdiActiveDocument is already set for
        /// Initialize and for the first line. Idle is raised once after loading and again after
        /// every line, blank lines included.
        /// </summary>
        private static void Main()
        {
            Application.DocumentManager.Add("Drawing1.dwg");
            NetLoad(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FundamentDims.Plugin.dll"));
            Application.RaiseIdle();
            while (true)
            {
                Console.Write("\nCommand: ");
                string line = Console.ReadLine();
                // ReadLine gives null at the end of input, as when a piped script runs out, and
                // that is the only way out of the loop.
                if (line == null) break;
                if (line.Trim().Length > 0) Run(line.Trim());
                Application.RaiseIdle();
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Loads the assembly and records every public method that carries LispFunction or
        /// CommandMethod. Only once both tables are full does it create the type named by the
        /// assembly's ExtensionApplication attribute and call Initialize on it.
        /// </summary>
        private static void NetLoad(string path)
        {
            Assembly plugin = Assembly.LoadFrom(path);
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types can't be loaded, for
            // instance when they need an assembly that is not present. The types that did load are
            // kept, and the null entries are dropped.
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (Type type in types)
            {
                MethodInfo[] methods;
                // Instance methods are collected too, because Run and CallLisp create an instance
                // of the declaring type for them. A type whose methods can't be listed is skipped.
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance); }
                catch { continue; }
                foreach (MethodInfo method in methods)
                {
                    var lisp = method.GetCustomAttribute<LispFunctionAttribute>();
                    if (lisp != null) LispFunctions[lisp.GlobalName] = method;
                    var command = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (command != null) Commands[command.GlobalName] = method;
                }
            }
            var app = plugin.GetCustomAttribute<ExtensionApplicationAttribute>();
            ((IExtensionApplication)Activator.CreateInstance(app.Type)).Initialize();
        }

        /// <summary>
        /// Dispatches one trimmed, non-empty line. A leading parenthesis goes to CallLisp.
        /// Otherwise the first word picks a host command, or failing that a plug-in command, which
        /// is invoked without arguments.
        /// </summary>
        private static void Run(string line)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (line.StartsWith("("))
            {
                CallLisp(doc, line);
                return;
            }
            // Splitting on null separators splits on any whitespace; the line is trimmed and
            // non-empty, so words[0] always exists.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToUpperInvariant())
            {
                // The text is converted to the type of the variable's current value, so the
                // variable must already hold one. With DIMSCALE holding a double, "SETVAR DIMSCALE
                // 50" stores 50.0. A SETVAR, OPEN or COGO line with a different word count falls
                // through to the command lookup below.
                case "SETVAR" when words.Length == 3:
                    object old = Application.GetSystemVariable(words[1]);
                    Application.SetSystemVariable(words[1], Convert.ChangeType(words[2], old.GetType(), Inv));
                    return;
                case "OPEN" when words.Length == 2:
                    Application.DocumentManager.Add(words[1]);
                    return;
                case "LIST":
                    List(doc.Database);
                    return;
                case "COGO" when words.Length == 4:
                    // The coordinates parse with the invariant culture, so "COGO 1.5 2 0" adds one
                    // point at (1.5, 2, 0).
                    AddCogoPoint(doc.Database, new Point3d(double.Parse(words[1], Inv), double.Parse(words[2], Inv), double.Parse(words[3], Inv)));
                    return;
            }
            if (!Commands.TryGetValue(words[0], out MethodInfo method))
            {
                Console.Write("Unknown command \"" + words[0].ToUpperInvariant() + "\".");
                return;
            }
            // An exception thrown inside the command arrives wrapped in TargetInvocationException.
            // Only the inner exception is printed, so a failing command leaves the prompt running.
            try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null); }
            catch (TargetInvocationException ex) { Console.Write("\n" + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message); }
        }

        /// <summary>
        /// Parses "(NAME arg ...)" and turns each argument into a TypedValue. It calls the LISP
        /// function with them in a ResultBuffer, or with null when there are none, and prints the
        /// result as AutoLISP would.
        /// </summary>
        private static void CallLisp(Document doc, string line)
        {
            // Group 1 is the name, which may contain no whitespace or parentheses. Group 2 is
            // everything up to the closing parenthesis that ends the line, so "(foo 1 "a b")"
            // gives "foo" and " 1 "a b"".
            Match call = Regex.Match(line, @"^\(\s*([^\s()]+)(.*)\)$");
            if (!call.Success || !LispFunctions.TryGetValue(call.Groups[1].Value, out MethodInfo method))
            {
                Console.Write("; error: no function definition: " + (call.Success ? call.Groups[1].Value.ToUpperInvariant() : line));
                return;
            }
            var args = new List<TypedValue>();
            // Alternatives are tried in order: a quoted string, kept without its quotes but with
            // its spaces; the literal (entlast); then any run of non-space characters. For
            // example, " 1 "a b" (entlast)" gives three tokens.
            foreach (Match token in Regex.Matches(call.Groups[2].Value, @"""([^""]*)""|\(entlast\)|[^\s]+"))
            {
                if (token.Groups[1].Success)
                    args.Add(new TypedValue((int)LispDataType.Text, token.Groups[1].Value));
                else if (token.Value == "(entlast)")
                    args.Add(new TypedValue((int)LispDataType.ObjectId, LastEntity(doc.Database)));
                else if (double.TryParse(token.Value, NumberStyles.Float, Inv, out double number))
                    args.Add(new TypedValue((int)LispDataType.Double, number));
                else
                {
                    Console.Write("; error: bad argument: " + token.Value);
                    return;
                }
            }
            // An instance LISP function gets a fresh object on every call, so nothing kept in its
            // instance fields survives from one call to the next.
            object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
            // With no arguments the function receives null rather than an empty buffer.
            object result = method.Invoke(target, new object[] { args.Count == 0 ? null : new ResultBuffer(args.ToArray()) });
            Console.Write("\n" + Format(result));
        }

        /// <summary>A value as AutoLISP prints it.</summary>
        private static string Format(object value)
        {
            // Doubles print with one to six decimals: 1 gives "1.0", 2.5 gives "2.5" and 1/3 gives
            // "0.333333". A ResultBuffer prints as a parenthesised list, with each value formatted
            // the same way in turn.
            switch (value)
            {
                case null: return "nil";
                case double d: return d.ToString("0.0#####", Inv);
                case string s: return "\"" + s + "\"";
                case ObjectId id: return "<Entity name: " + id + ">";
                case ResultBuffer rb: return "(" + string.Join(" ", rb.AsArray().Select(v => Format(v.Value))) + ")";
                default: return Convert.ToString(value, Inv);
            }
        }

        /// <summary>
        /// Gives the last id that model space enumerates, or a default ObjectId when model space is
        /// empty. The transaction only reads, so disposing it without Commit loses nothing.
        /// </summary>
        private static ObjectId LastEntity(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).LastOrDefault();
        }

        /// <summary>
        /// Prints one line per model-space entity. Leaders show the ends of their first leader
        /// line, their text and arrow size; MText shows position, height and attachment; anything
        /// else shows its type name.
        /// </summary>
        private static void List(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    switch (obj)
                    {
                        case MLeader leader:
                            // The MText is read once into a local and may be null, hence the
                            // null-conditional reads. GetFirstVertex(0) needs the leader to have
                            // at least one leader line.
                            MText text = leader.MText;
                            Console.Write(string.Format(Inv, "\nMLeader  from {0} to {1}  text \"{2}\"  text height {3}  arrow {4}",
                                leader.GetFirstVertex(0), leader.GetLastVertex(0), text?.Contents, text?.TextHeight, leader.ArrowSize));
                            break;
                        case MText mText:
                            Console.Write(string.Format(Inv, "\nMText  at {0}  text \"{1}\"  height {2}  attachment {3}",
                                mText.Location, mText.Contents, mText.TextHeight, mText.Attachment));
                            break;
                        default:
                            // COGO points are read by name, so that listing loads no Civil 3D.
                            Console.Write("\n" + obj.GetType().Name + "  at " + obj.GetType().GetProperty("Location")?.GetValue(obj));
                            break;
                    }
                }
            }
        }

        /// <summary>Kept apart so that Civil 3D's assembly loads only once a point is added.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddCogoPoint(Database db, Point3d location)
        {
            CivilDocument.GetCivilDocument(db).CogoPoints.Add(location, true);
        }
    }
}
