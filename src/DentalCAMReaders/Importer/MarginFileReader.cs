/*
 * Reads margin point lists from a file whose text is a run of tagged blocks, each holding one x y
 * z point per line. GetMarginsFromFile wraps the text in a root element so it parses as XML, then
 * takes either every leaf element or only the named ones, and ToVec3List turns each element's text
 * into points through Utils.StringToVec3. Read, parse and point errors are added to the shared
 * collection as errors or warnings rather than thrown, and the reader returns whatever margins it
 * could build.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DentalNesting.DentalCAMReaders.Importer
{
    [SuppressMessage("Design", "CA1052:Static holder types should be Static or NotInheritable", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1813:Avoid unsealed attributes", Justification = "<Pending>")]
    internal class MarginFileReader
    {
        /// <summary>
        /// Gets a List of CAMMargins from a D3S POL file.
        /// </summary>
        internal static List<CAMMargin> GetMarginsFromFile(string polFileName, MarginType marginType, List<string> allowedMarginNames, ParseMessageCollection parseMessages)
        {
            // On read or parse failure this list is returned empty rather than null.
            List<CAMMargin> resCollection = new List<CAMMargin>();
            ParseMessage msg;

            string polFileContent = null;
            try
            {
                polFileContent = DentalConfig.Utils.FileUtil.ReadAllText(polFileName);
            }
            catch (Exception ex)
            {
                // Logged as Error, not Critical, so this failure does not set HasCritical for
                // callers such as LoadFromFile.
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", polFileName, ex.Message), ParseMessageType.Error, ex);
                parseMessages.Add(msg);
                return resCollection;
            }

            // Several top-level elements do not form one XML document on their own; e.g. <a>1 2
            // 3</a><b>4 5 6</b> becomes <root><a>1 2 3</a><b>4 5 6</b></root>.
            polFileContent = "<root>" + polFileContent + "</root>"; //content to valid xml

            XDocument xdoc = null;
            try
            {
                xdoc = XDocument.Parse(polFileContent); //valid xml content to XDocument object
            }
            catch (Exception ex)
            {
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.POL.XML.ParseFailed", polFileName, ex.Message), ParseMessageType.Error, ex);
                parseMessages.Add(msg);
                return resCollection;
            }

            // A null or empty filter takes every margin; otherwise only the named ones are read.
            if (allowedMarginNames == null || allowedMarginNames.Count == 0)
            {
                return GetMarginsAll(xdoc, marginType, parseMessages);
            }
            else
            {
                return GetMarginsWithFilter(xdoc, marginType, allowedMarginNames, parseMessages);
            }
        }

        /// <summary>
        /// Gets all margins.
        /// </summary>
        /// <param name="xdoc"></param>
        /// <param name="marginType"></param>
        /// <param name="parseMessages"></param>
        /// <returns></returns>
        private static List<CAMMargin> GetMarginsAll(XDocument xdoc, MarginType marginType, ParseMessageCollection parseMessages)
        {
            List<CAMMargin> resCollection = new List<CAMMargin>();
            // Descendants includes nested elements; only elements without child elements are read,
            // so a parent does not duplicate its children's points. Each element with parsable point
            // lines becomes a margin named after its tag; elements without any are skipped.
            foreach (XElement el in xdoc.Root.Descendants().Where(e => !e.HasElements))
            {
                List<Vec3> points = ToVec3List(el, marginType, parseMessages);

                if (points.Count > 0)
                {
                    CAMMargin newMargin = new CAMMargin();
                    newMargin.Name = el.Name.LocalName;
                    newMargin.Points = points;
                    // Unfiltered margins get ToothId -1, while GetMarginsWithFilter leaves ToothId
                    // at its default of 0.
                    newMargin.ToothId = -1;
                    newMargin.Type = marginType;
                    resCollection.Add(newMargin);
                }
            }
            return resCollection;
        }

        /// <summary>
        /// Gets all margins considering allowedMarginNames.
        /// </summary>
        /// <param name="xdoc"></param>
        /// <param name="marginType"></param>
        /// <param name="allowedMarginNames"></param>
        /// <param name="parseMessages"></param>
        /// <returns></returns>
        private static List<CAMMargin> GetMarginsWithFilter(XDocument xdoc, MarginType marginType, List<string> allowedMarginNames, ParseMessageCollection parseMessages)
        {
            ParseMessage msg = null;
            List<CAMMargin> resCollection = new List<CAMMargin>();
            foreach (string marginName in allowedMarginNames)
            {
                // The name is pasted into the XPath, so only a direct child of the root is found,
                // and only the first with that name; the margin is named after the filter entry,
                // not the tag.
                XElement marginEl = xdoc.XPathSelectElement("/root/" + marginName);
                if (marginEl != null)
                {
                    List<Vec3> points = ToVec3List(marginEl, marginType, parseMessages);
                    // An element with no parsable line is skipped without a message of its own,
                    // though each bad line has already added one.
                    if (points.Count > 0)
                    {
                        CAMMargin newMargin = new CAMMargin();
                        newMargin.Name = marginName;
                        newMargin.Points = points;
                        newMargin.Type = marginType;
                        resCollection.Add(newMargin);
                    }
                }
                else
                {
                    // A missing name only adds a Warning, and the loop carries on with the
                    // remaining names.
                    msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.POL.XML.MarginNotFound", marginName), ParseMessageType.Warning);
                    parseMessages.Add(msg);
                }
            }
            return resCollection;
        }

        /// <summary>
        /// Converts the text of an element with Vec3s to a List of Vec3s.
        /// </summary>
        /// <param name="el"></param>
        /// <returns></returns>
        private static List<Vec3> ToVec3List(XElement el, MarginType marginType, ParseMessageCollection parseMessages)
        {
            // Value joins the text of all descendants, so a named element that has child elements
            // yields its children's lines too.
            string value = el.Value;
            string[] lines = null;
            ParseMessage msg = null;
            try
            {
                // Windows line endings are normalised and blank lines dropped, e.g. 1 2 3\r\n\r\n4
                // 5 6 gives two lines; a line holding only spaces stays and later fails to parse.
                lines = value.Replace("\r\n", "\n").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries); // splitted to lines
            }
            catch (Exception ex)
            {
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.POL.XML.LineSplittingFailed", el.Name.LocalName), ParseMessageType.Error, ex);
                parseMessages.Add(msg);
                return null;
            }

            List<Vec3> resLst = new List<Vec3>();
            Vec3 currentParsedVec3 = Vec3.NaN;
            foreach (string lineText in lines)
            {
                currentParsedVec3 = Vec3.NaN;
                msg = null;
                if (Utils.StringToVec3(lineText, out currentParsedVec3, out msg))
                {
                    resLst.Add(currentParsedVec3);
                }
                else
                {
                    parseMessages.Add(msg);
                }
            }

            return resLst;
        }
    }
}
