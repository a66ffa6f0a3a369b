/*
 * Exposes AutoLISP functions that check the license, pass along a ribbon token, add and edit
 * multileaders and centered MText in model space, and collect the coordinates of Civil 3D COGO
 * points. Each function reads its ResultBuffer arguments by position and works in a transaction on
 * the active document's database. On success it returns 1.0 or a ResultBuffer. Most failures
 * return null, which LISP sees as nil, but the COGO function reports failures as a single text
 * item that starts with "DIAG:". AddMLeader calls EnsureMLeaderStyle inside its own transaction
 * before it assigns that style to the new leader.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace FundamentDims.Plugin
{
    public class LicenseMathCore
    {
        /// <summary>
        /// Ignores its arguments. The result depends only on LicenseChecker.IsValid: 1.0 when it is
        /// valid and nil when it is not.
        /// </summary>
        [LispFunction("HF_FDIM_MATH_CORE_KEY")]
        public object GetMathCoreKey(ResultBuffer args)
        {
            // Если лицензия валидна, возвращаем "ключ" в виде числа 1.
            // Если нет — возвращаем nil.
            if (LicenseChecker.IsValid)
            {
                return 1.0; // True
            }
            return null; // Nil
        }

        [LispFunction("HF_FDIM_RIBBON_TOKEN")]
        public object GetRibbonToken(ResultBuffer args)
        {
            // Whatever ConsumeToken returns goes to LISP unchanged, so the meaning of the token is
            // decided entirely by RibbonManager.
            return RibbonManager.ConsumeToken();
        }

        [LispFunction("HF_FDIM_ADD_MLEADER")]
        public object AddMLeader(ResultBuffer args)
        {
            // The expected arguments are x1 y1 x2 y2 text. A missing argument, a non-numeric
            // coordinate or a null buffer throws, and the catch below turns that into nil.
            try
            {
                TypedValue[] argsArr = args.AsArray();

                double p1X = Convert.ToDouble(argsArr[0].Value);
                double p1Y = Convert.ToDouble(argsArr[1].Value);

                double p2X = Convert.ToDouble(argsArr[2].Value);
                double p2Y = Convert.ToDouble(argsArr[3].Value);

                string textStr = argsArr[4].Value.ToString();

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                // Arrow and text sizes scale with DIMSCALE, and a value at or below zero falls
                // back to 1. For example, DIMSCALE 50 gives an arrow of 15 and a text height of
                // 125.
                double scale = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DIMSCALE"));
                if (scale <= 0.0) scale = 1.0;

                double arrowSz = 0.3 * scale;
                double textH = 2.5 * scale;
                // This diagnostic line is printed to the command line on every call, before
                // anything is created.
                doc.Editor.WriteMessage("\n[DIAG MLeader] DIMSCALE=" + scale + " textH=" + textH);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // DOGLEG = 0 (через MLeaderStyle)
                    ObjectId styleId = EnsureMLeaderStyle(db, tr, arrowSz, textH);

                    MLeader leader = new MLeader();

                    // Creates one leader cluster with one leader line, which runs from the first
                    // point to the second.
                    int leaderIndex = leader.AddLeader();
                    int lineIndex = leader.AddLeaderLine(leaderIndex);

                    leader.AddFirstVertex(lineIndex, new Autodesk.AutoCAD.Geometry.Point3d(p1X, p1Y, 0));
                    leader.AddLastVertex(lineIndex, new Autodesk.AutoCAD.Geometry.Point3d(p2X, p2Y, 0));

                    leader.MLeaderStyle = styleId;
                    // These values match the ones just written to the style. A zero dogleg length
                    // means no landing is drawn between the line end and the text.
                    leader.EnableDogleg = true;
                    leader.DoglegLength = 0.0;
                    leader.ArrowSize = arrowSz;

                    MText mText = new MText();
                    mText.Contents = textStr;
                    mText.TextHeight = textH;
                    // The text is placed at the last vertex, so the label sits where the leader
                    // line ends.
                    mText.Location = new Autodesk.AutoCAD.Geometry.Point3d(p2X, p2Y, 0);

                    leader.MText = mText;
                    // Тип контента задаётся ПОСЛЕ mText
                    leader.ContentType = ContentType.MTextContent;

                    // The leader always goes into model space, whatever space is current.
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(leader);
                    tr.AddNewlyCreatedDBObject(leader, true);

                    tr.Commit();
                }
                // If anything throws before Commit, the using block disposes the transaction
                // uncommitted, so neither the leader nor any style change is kept.
                return 1.0;
            }
            catch { return null; }
        }

        // Стиль 'HF_FDIM_MLeader' с DOGLEG=0 (создаётся или обновляется в текущем чертеже)
        private ObjectId EnsureMLeaderStyle(Database db, Transaction tr, double arrowSz, double textH)
        {
            // The dictionary is opened for read and upgraded only when the style must be added. An
            // existing style is reopened for write and overwritten, so its arrow and text sizes
            // always follow the most recent call.
            DBDictionary mlsd = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
            const string styleName = "HF_FDIM_MLeader";
            ObjectId styleId;
            MLeaderStyle style;

            if (mlsd.Contains(styleName))
            {
                styleId = mlsd.GetAt(styleName);
                style = (MLeaderStyle)tr.GetObject(styleId, OpenMode.ForWrite);
            }
            else
            {
                // PostMLeaderStyleToDb adds an entry to this dictionary, which requires the
                // dictionary to be open for write.
                mlsd.UpgradeOpen();
                style = new MLeaderStyle();
                // The new style must also be registered with the transaction, so that it is
                // committed or discarded together with the leader.
                styleId = style.PostMLeaderStyleToDb(db, styleName);
                tr.AddNewlyCreatedDBObject(style, true);
            }

            style.EnableDogleg = true;
            style.DoglegLength = 0.0;
            style.ArrowSize = arrowSz;
            style.TextHeight = textH;

            return styleId;
        }

        [LispFunction("HF_FDIM_ADD_MTEXT")]
        public object AddMText(ResultBuffer args)
        {
            // Надпись на основе MText с привязкой по центру
            try
            {
                // The expected arguments are x y text height. The height is multiplied by
                // DIMSCALE, so a height of 2.5 with DIMSCALE 100 gives 250.
                TypedValue[] argsArr = args.AsArray();
                double px = Convert.ToDouble(argsArr[0].Value);
                double py = Convert.ToDouble(argsArr[1].Value);
                string textStr = argsArr[2].Value.ToString();
                double h = Convert.ToDouble(argsArr[3].Value);

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                double scale = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DIMSCALE"));
                if (scale <= 0.0) scale = 1.0;
                doc.Editor.WriteMessage("\n[DIAG MText] DIMSCALE=" + scale + " h=" + h + " textH=" + (h * scale));

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    MText mText = new MText();
                    mText.Location = new Autodesk.AutoCAD.Geometry.Point3d(px, py, 0);
                    mText.Contents = textStr;
                    mText.TextHeight = h * scale; // Учитываем масштаб аннотаций
                    // With a middle-center attachment, the point given is the center of the text
                    // block.
                    mText.Attachment = AttachmentPoint.MiddleCenter;

                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ms.AppendEntity(mText);
                    tr.AddNewlyCreatedDBObject(mText, true);

                    tr.Commit();
                }
                return 1.0;
            }
            catch { return null; }
        }

        [LispFunction("HF_FDIM_MLEADER_READ")]
        public object MLeaderRead(ResultBuffer args)
        {
            try
            {
                // The single argument is the entity name of a multileader, which arrives as an
                // ObjectId.
                TypedValue[] argsArr = args.AsArray();
                ObjectId id = (ObjectId)argsArr[0].Value;

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    MLeader mleader = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    // Any other entity type, or a multileader without MText content, returns nil.
                    // The uncommitted read transaction is simply disposed.
                    if (mleader == null || mleader.MText == null) return null;

                    // Reads the first vertex of leader line index 0. The result is the list (x y
                    // "text").
                    Autodesk.AutoCAD.Geometry.Point3d pt = mleader.GetFirstVertex(0);
                    string content = mleader.MText.Contents;

                    tr.Commit();

                    TypedValue[] retVals = new TypedValue[]
                    {
                        new TypedValue((int)LispDataType.Double, pt.X),
                        new TypedValue((int)LispDataType.Double, pt.Y),
                        new TypedValue((int)LispDataType.Text, content)
                    };
                    return new ResultBuffer(retVals);
                }
            }
            catch { return null; }
        }

        [LispFunction("HF_FDIM_MLEADER_SETTEXT")]
        public object MLeaderSetText(ResultBuffer args)
        {
            try
            {
                // The arguments are the entity name of a multileader and the new text.
                // Non-multileaders and multileaders without MText return nil.
                TypedValue[] argsArr = args.AsArray();
                ObjectId id = (ObjectId)argsArr[0].Value;
                string textStr = argsArr[1].Value.ToString();

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    MLeader mleader = tr.GetObject(id, OpenMode.ForWrite) as MLeader;
                    if (mleader == null || mleader.MText == null) return null;

                    // Устанавливаем новый текст через получение копии MText
                    MText mt = mleader.MText;
                    mt.Contents = textStr;
                    // The copy must be assigned back, or the new contents would never reach the
                    // multileader.
                    mleader.MText = mt;

                    tr.Commit();
                }
                return 1.0;
            }
            catch { return null; }
        }

        /// <summary>
        /// Wraps a message as a single text item. Callers can therefore tell a diagnostic from
        /// point data by its string type and its "DIAG:" prefix.
        /// </summary>
        private static ResultBuffer CogoDiag(string msg)
        {
            return new ResultBuffer(new TypedValue((int)LispDataType.Text, msg));
        }

        /// <summary>
        /// On success, returns a flat list of reals in x y z order for each point. For example, two
        /// points give six values.
        /// </summary>
        [LispFunction("HF_FDIM_COGO_POINTS")]
        public object GetCogoPoints(ResultBuffer args)
        {
            // Доступ к Civil3D только через reflection — без статических ссылок на его сборки.
            // Сборка Civil не обнаружена / любая ошибка → DIAG:-сигнал; чертёж не изменяется.
            try
            {
                Assembly aeccAsm = null;
                // Only assemblies already loaded in this session are searched, by simple name.
                // Nothing is loaded here, so Civil 3D must already be running for the search to
                // succeed.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name == "AeccDbMgd") { aeccAsm = a; break; }
                }
                if (aeccAsm == null)
                    return CogoDiag("DIAG:Civil3D не обнаружен (AeccDbMgd не загружен в этом сеансе)");

                Type cdType = aeccAsm.GetType("Autodesk.Civil.ApplicationServices.CivilDocument");
                if (cdType == null)
                    return CogoDiag("DIAG:Civil3D: тип CivilDocument не найден");

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                // GetCivilDocument is looked up as a method taking a Database and is invoked
                // without a target object.
                MethodInfo getCd = cdType.GetMethod("GetCivilDocument", new Type[] { typeof(Database) });
                if (getCd == null)
                    return CogoDiag("DIAG:Civil3D: метод GetCivilDocument не найден");
                object cd = getCd.Invoke(null, new object[] { db });
                if (cd == null)
                    return CogoDiag("DIAG:Civil3D: GetCivilDocument вернул null (чертёж не Civil3D?)");

                PropertyInfo cogoProp = cdType.GetProperty("CogoPoints");
                if (cogoProp == null)
                    return CogoDiag("DIAG:Civil3D: свойство CogoPoints не найдено");
                object collection = cogoProp.GetValue(cd, null);
                // The items of the collection are expected to be ObjectIds. Each one is cast
                // individually below.
                IEnumerable ids = collection as IEnumerable;
                if (ids == null)
                    return CogoDiag("DIAG:Civil3D: CogoPoints не перечисляемый");

                List<TypedValue> vals = new List<TypedValue>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (object idObj in ids)
                    {
                        // Any failure on one point, such as a bad cast or an unreadable object,
                        // skips only that point, and the loop continues with the rest.
                        try
                        {
                            ObjectId oid = (ObjectId)idObj;
                            DBObject obj = tr.GetObject(oid, OpenMode.ForRead);
                            // The Location property is read through reflection. Objects without it
                            // are skipped and add no values.
                            PropertyInfo locProp = obj.GetType().GetProperty("Location");
                            if (locProp == null) continue;
                            Autodesk.AutoCAD.Geometry.Point3d loc =
                                (Autodesk.AutoCAD.Geometry.Point3d)locProp.GetValue(obj, null);
                            vals.Add(new TypedValue((int)LispDataType.Double, loc.X));
                            vals.Add(new TypedValue((int)LispDataType.Double, loc.Y));
                            vals.Add(new TypedValue((int)LispDataType.Double, loc.Z));
                        }
                        catch { /* битая точка — молча пропуск */ }
                    }
                    tr.Commit(); // только чтение
                }
                // An empty collection, or one where every point was skipped, gives a diagnostic
                // rather than an empty list.
                if (vals.Count == 0)
                    return CogoDiag("DIAG:Civil3D: в чертеже 0 точек COGO");
                return new ResultBuffer(vals.ToArray());
            }
            catch (System.Exception ex)
            {
                // Any other failure, including one thrown by a reflected call, is reported with
                // the exception message appended to the prefix.
                return CogoDiag("DIAG:Civil3D: исключение - " + ex.Message);
            }
        }
    }
}
