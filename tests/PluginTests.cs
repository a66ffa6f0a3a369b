using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FundamentDims.Plugin.Tests
{
    public class PluginTests : HostTest
    {
        /// <summary>
        /// xUnit creates a new test-class instance for every test, so each test gets a fresh
        /// LicenseMathCore.
        /// </summary>
        private readonly LicenseMathCore _lisp = new LicenseMathCore();

        [Fact]
        public void LoadTrustsTheFolderOnceAndSendsEachDrawingTheScriptsOnce()
        {
            Application.SetSystemVariable("TRUSTEDPATHS", @"C:\a");
            new App().Initialize();
            // Initialize runs twice, yet the folder is appended only once: "C:\a" becomes "C:\a;"
            // followed by the plug-in folder.
            new App().Initialize();
            string dir = Path.GetDirectoryName(typeof(App).Assembly.Location);
            Assert.Equal(@"C:\a;" + dir, Application.GetSystemVariable("TRUSTEDPATHS"));

            Document first = NewDrawing();
            Application.RaiseIdle();
            // A second idle for the same drawing sends nothing more, while the new second drawing
            // gets its own single string.
            Application.RaiseIdle();
            Document second = NewDrawing();
            Application.RaiseIdle();

            foreach (Document doc in new[] { first, second })
            {
                string sent = Assert.Single(doc.Sent);
                Assert.Contains("(setq *HF_FDIM_LIC* nil)", sent);
                foreach (string script in new[] { "HF_FDIM", "HF_SetElev", "HMARK_MODIFY", "pt-by-vertex", "HF_FDIM_Import_Export", "HF_FDIM_Deviations", "frto" })
                    Assert.Contains("(load \"" + dir.Replace('\\', '/') + "/" + script + ".lsp\")", sent);
            }
        }

        [Fact]
        public void UnlicensedRibbonButtonSendsOnlyTheActivationCommand()
        {
            new App().Initialize();
            Document doc = NewDrawing();
            new RibbonCmdHandler("HF_FDIM").Execute(null);
            // The trailing space ends the command as Enter would; without a licence the button's
            // own command is never sent.
            Assert.Equal(new[] { "HF_FDIM_ACTIVATE " }, doc.Sent);
        }

        [Fact]
        public void UnlicensedKeyIsNilAndEachTokenIsHandedOutOnce()
        {
            new App().Initialize();
            // Without a licence the key is nil, but tokens of 16 lower-case hex digits are still
            // handed out, different each time.
            Assert.Null(_lisp.GetMathCoreKey(null));
            var token = (string)_lisp.GetRibbonToken(null);
            Assert.Matches("^[0-9a-f]{16}$", token);
            Assert.NotEqual(token, _lisp.GetRibbonToken(null));
        }

        [Fact]
        public void LeaderAndTextLandInModelSpaceScaledByDimscale()
        {
            Document doc = NewDrawing();
            // DIMSCALE 50 scales sizes: the arrow comes out as 15 (0.3 × 50) and the leader text
            // as 125 (2.5 × 50).
            Application.SetSystemVariable("DIMSCALE", 50.0);

            Assert.Equal(1.0, _lisp.AddMLeader(Args(1.0, 2.0, 10.0, 20.0, "abc")));
            ObjectId leaderId = ModelSpace(doc).Single();
            var leader = Open<MLeader>(doc, leaderId);
            Assert.Equal(new Point3d(1, 2, 0), leader.GetFirstVertex(0));
            Assert.Equal("abc", leader.MText.Contents);
            Assert.Equal(15.0, leader.ArrowSize, 9);
            Assert.Equal(125.0, leader.MText.TextHeight, 9);
            var styles = Open<DBDictionary>(doc, doc.Database.MLeaderStyleDictionaryId);
            // The leader uses the style that the plug-in posted under HF_FDIM_MLeader in the
            // drawing's style dictionary.
            Assert.Equal(styles.GetAt("HF_FDIM_MLeader"), leader.MLeaderStyle);

            // MLeaderRead returns the first vertex's x and y followed by the text.
            Assert.Equal(new object[] { 1.0, 2.0, "abc" }, ((ResultBuffer)_lisp.MLeaderRead(Args(leaderId))).AsArray().Select(v => v.Value));
            Assert.Equal(1.0, _lisp.MLeaderSetText(Args(leaderId, "xyz")));
            // The stub's MText getter returns a copy, so the new text shows here only if
            // MLeaderSetText assigns the changed MText back to the leader.
            Assert.Equal("xyz", ((ResultBuffer)_lisp.MLeaderRead(Args(leaderId))).AsArray()[2].Value);

            Assert.Equal(1.0, _lisp.AddMText(Args(5.0, 6.0, "t", 2.5)));
            ObjectId textId = ModelSpace(doc).Last();
            var text = Open<MText>(doc, textId);
            Assert.Equal(new Point3d(5, 6, 0), text.Location);
            // The given height 2.5 is scaled too: 2.5 × 50 gives 125, with the text centred on its
            // point.
            Assert.Equal(125.0, text.TextHeight, 9);
            Assert.Equal(AttachmentPoint.MiddleCenter, text.Attachment);
            // An id that is not a leader gives nil.
            Assert.Null(_lisp.MLeaderRead(Args(textId)));
        }

        [Fact]
        public void BadArgumentsGiveNilAndLeaveTheDrawingAsItWas()
        {
            Document doc = NewDrawing();
            Application.SetSystemVariable("DIMSCALE", 1.0);
            // A string where a number belongs, a missing argument or a null buffer each give nil.
            // The empty model space afterwards shows that no half-built entity was committed.
            Assert.Null(_lisp.AddMLeader(Args(1.0, 2.0, "x", 20.0, "abc")));
            Assert.Null(_lisp.AddMLeader(Args(1.0, 2.0, 10.0, 20.0)));
            Assert.Null(_lisp.AddMText(Args(5.0, 6.0, "t")));
            Assert.Null(_lisp.AddMText(null));
            Assert.Empty(ModelSpace(doc));

            Application.SetSystemVariable("DIMSCALE", 0.0);
            // With DIMSCALE 0 the height stays as given: 2.5 remains 2.5 rather than becoming 0.
            Assert.Equal(1.0, _lisp.AddMText(Args(5.0, 6.0, "t", 2.5)));
            Assert.Equal(2.5, Open<MText>(doc, ModelSpace(doc).Single()).TextHeight, 9);
            // MLeaderSetText on an MText id gives nil.
            Assert.Null(_lisp.MLeaderSetText(Args(ModelSpace(doc).Single(), "x")));
            Application.SetSystemVariable("DIMSCALE", 1.0);
        }

        [Fact]
        public void CogoPointsComeAsXyzOnceCivilIsLoaded()
        {
            Document doc = NewDrawing();
            // Before anything has touched Civil 3D, GetCogoPoints returns a single diagnostic
            // string rather than points.
            Assert.Contains("не загружен", Diag(_lisp.GetCogoPoints(null)));
            var points = new[] { new Point3d(1, 2, 3), new Point3d(4, 5, 6), new Point3d(7, 8, 9) };

            AddCogoPoints(doc.Database);
            Assert.Equal("DIAG:Civil3D: в чертеже 0 точек COGO", Diag(_lisp.GetCogoPoints(null)));
            AddCogoPoints(doc.Database, points);
            // Three points come back flat as nine doubles, x, y and z in the order the points were
            // added.
            Assert.Equal(points.SelectMany(p => new object[] { p.X, p.Y, p.Z }),
                ((ResultBuffer)_lisp.GetCogoPoints(null)).AsArray().Select(v => v.Value));
        }

        /// <summary>
        /// Unwraps the single string value of a diagnostic buffer; anything else fails the test.
        /// </summary>
        private static string Diag(object result) => (string)((ResultBuffer)result).AsArray().Single().Value;

        /// <summary>Kept apart so that the Civil 3D stand-in loads only when this runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddCogoPoints(Database db, params Point3d[] points)
        {
            foreach (Point3d p in points)
                CivilDocument.GetCivilDocument(db).CogoPoints.Add(p, true);
        }

        [Fact]
        public void ChaCha20GivesTheRfc8439KeystreamAndRejectsAShortBlob()
        {
            // The 12-byte prefix is followed by 64 zero bytes, so the output is the bare 64-byte
            // keystream of the first block.
            byte[] keystream = ChaCha20.Decrypt(new byte[12 + 64], new byte[32]);
            Assert.Equal("76b8e0ada0f13d90405d6ae55386bd28bdd219b8a08ded1aa836efcc8b770dc7da41597c5157488d7724e03fb8d84a376a43b8f41518a11cc387b669b2ee6586",
                string.Concat(keystream.Select(b => b.ToString("x2"))));
            // A 12-byte blob has nothing beyond that prefix and gives null.
            Assert.Null(ChaCha20.Decrypt(new byte[12], new byte[32]));
        }

        [Fact]
        public void TrialStartsOnceAndAMissingSlotEndsIt()
        {
            // Before any start CheckTrial gives -1, after StartTrial it gives 30, a second
            // StartTrial is refused, and deleting the slot makes the next check give 0.
            Assert.Equal(-1, TrialManager.CheckTrial());
            Assert.True(TrialManager.StartTrial());
            Assert.Equal(30, TrialManager.CheckTrial());
            Assert.False(TrialManager.StartTrial());
            File.Delete(CacheSlot);
            Assert.Equal(0, TrialManager.CheckTrial());
        }
    }
}
