using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FundamentDims.Plugin;
using Microsoft.Win32;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The licence state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FundamentDims.Plugin.Tests
{
    /// <summary>What the host does for a test, and a clean licence state before and after it.</summary>
    public abstract class HostTest : IDisposable
    {
        protected HostTest() { ClearLicence(); }
        public void Dispose() { ClearLicence(); }

        /// <summary>Removes the three trial slots and the stored activation code.</summary>
        protected static void ClearLicence()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\{79D12C31-FA63-480D-91C9-D0CC223E34B2}", false);
            Registry.CurrentUser.DeleteSubKeyTree(HostApplicationServices.Current.UserRegistryProductRootKey + @"\Applications\FundamentDims", false);
            File.Delete(CacheSlot);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Crypto", "RSA", "MachineFD", "fd_machine.key"));
            LicenseChecker.ClearTrialState();
        }

        protected static string CacheSlot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), "fd_cache_sync.dat");

        protected static Document NewDrawing() => Application.DocumentManager.Add("Drawing.dwg");

        /// <summary>LISP arguments: doubles as reals, strings as text, ids as entity names.</summary>
        protected static ResultBuffer Args(params object[] values) =>
            new ResultBuffer(values.Select(v => new TypedValue((int)(v is double ? LispDataType.Double
                : v is string ? LispDataType.Text : LispDataType.ObjectId), v)).ToArray());

        protected static ObjectId[] ModelSpace(Document doc)
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).ToArray();
        }

        protected static T Open<T>(Document doc, ObjectId id) where T : DBObject
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                return (T)tr.GetObject(id, OpenMode.ForRead);
        }
    }
}
