/*
 * Looks up books on a bookseller's website by ISBN or by title, scrapes each book's HTML detail
 * page with regular expressions into Result objects, and turns them into an XML document. The
 * constructor does all the fetching: an ISBN query loads one detail page, while a title query
 * loads a results page, collects the distinct ISBNs linked from it and loads each of their detail
 * pages. GetPage writes every download into the shared sbBarnes buffer, replacing the previous
 * page, so ParsePage must read a page's fields before it fetches the next one. ReturnData then
 * turns the collected results into Item elements under a Books root. Static helpers validate
 * ISBN-10 and ISBN-13 check digits and convert between the two forms.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace Barnes
{
    /// <summary>
    /// Each instance handles one query, and it does all its network work inside the constructor.
    /// Results accumulate in listResults until ReturnData turns them into XML.
    /// </summary>
    public class Barnes
    {

        #region Members

        // Main URL
        private const string strBarnesSearchISBN = "http://search.barnesandnoble.com/booksearch/isbninquiry.asp?ISBN=";
        /// <summary>
        /// The URL-encoded query text is appended directly after WRD=.
        /// </summary>
        private const string strBarnesSearchTitle = "http://search.barnesandnoble.com/booksearch/results.asp?WRD=";
        /// <summary>
        /// ParsePage appends an ISBN-13 here and then adds one more query parameter.
        /// </summary>
        private const string strBarnesImageViewer = "http://search.barnesandnoble.com/booksearch/imageviewer.asp?ean=";

        //Search Description
        private static readonly string strDescription = "Barnes&Noble.com";

        //Regexes for parsing the book data fros HTML Page
        private const string regAuthorsPage = "<em class=\"nl\">(.*?)</em>";
        private const string regAuthors = "ATH=.*?>(.*?)</a";
        /// <summary>
        /// FindListISBNs reads only group 1, the run of digits after EAN=.
        /// </summary>
        private const string regListISBNs = "isbnInquiry.asp\\?z=y&amp;EAN=(\\d*)&amp;itm=(\\d?\\d?)\"";
        /// <summary>
        /// The capture is whatever follows the fixed title prefix, up to the closing title tag.
        /// </summary>
        private const string regTitle = "<title>Barnes&nbsp;&amp;&nbsp;Noble.com - Books:(.*?)</title>";
        private const string regISBN = "ISBN:\\s*?<a.*?>(.*?)<\\/a>";
        private const string regISBN13 = "ISBN-13:\\s*?<a.*?>(.*?)<\\/a>";
        /// <summary>
        /// Takes the text before the first comma after "Format:". For "&gt;Format: Hardcover,
        /// 352pp&lt;/li&gt;" it yields "Hardcover".
        /// </summary>
        private const string regBinding = ">Format:\\s*(.*?),.*?<\\/li>";
        /// <summary>
        /// Takes the text between that comma-space and "pp". The same example yields "352".
        /// </summary>
        private const string regNumberofPages = ">Format:\\s*.*?, (.*?)pp";
        private const string regPublisher = "li class=\"publisher\">Publisher:(.*?)</li>";
        private const string regEdition = ">Edition Number:\\s+(.*?)<";
        private const string regPrice = "price-list3\"><li><strong>(.*?)</strong>";
        /// <summary>
        /// This is the fallback price pattern. It skips any non-digits after the list marker and
        /// captures the first dollar amount, such as "$24.95".
        /// </summary>
        private const string regPriceType2 = "price-list3\">\\D*(\\$\\d*?\\.\\d*)";
        private const string regSmallImage = "<img border=\"0\" src=\"(.*?)\" alt=\"Cover Image\"";
        private const string regLargeImage = "id=\"LARGE_IMAGE\" style=\"display: block;\"><img src=\"(.*?)\" alt=\"Cover Image\"";
        private const string regBackImage = "id=\"BACK_IMAGE\" style=\"display: block;\"><img src=\"(.*?)\" alt=\"Back Cover\"";
        private const string regDate = "pubDate\">Pub. Date:(.*?)</li>";
        private const string regSerie = "Series:\\W*<a href=\".*?\" class=\"\">(.*?)</a>";
        /// <summary>
        /// These patterns use no Singleline option, so they only match within one line. ParsePage
        /// strips line breaks before applying the synopsis and TOC patterns for that reason.
        /// </summary>
        private const string regDescription = "<h3>Synopsis</h3>(.*?)</div>";
        private const string regTOC = "<div id=\"toc\".*?>(.*?)</div>";
        private const string regTOCType2 = "<div id=\"toc\".*?>(.*?)</div>";
        private const string regTOCHeaders = "<TD WIDTH=\"20%\">(.*?)</TD><TD WIDTH=\"70%\">(.*?)</TD><TD WIDTH=\"10%\" ALIGN=\"RIGHT\">(.*?)</TD>";
        private const string regHTMLTag = @"\<(/?[^\>]+)\>";
        private const string regSpecialHTMLTag = @"(&.*?;)";

        /// <summary>
        /// The constructor creates this only after all pages are parsed. CreateNode and
        /// FillXmlfromResult need it to exist.
        /// </summary>
        private XmlDocument xml;

        /// <summary>
        /// Holds only the most recently downloaded page. ParsePage also edits it in place when it
        /// strips line breaks.
        /// </summary>
        public StringBuilder sbBarnes;

        //Create list of ISBNs for corect searching results
        private List<string> listIsbns = new List<string>();


        //Create list of Barnes&noble search results

        private List<Result> listResults = new List<Result>();

        #endregion

        // Code page 1251, which GetPage decodes with, needs this provider on .NET.
        static Barnes()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// A null or empty query skips both the fetching and the building of the document.
        /// </summary>
        public Barnes(string strQueryItem)
        {
            if (!string.IsNullOrEmpty(strQueryItem))
            {
                // Both checks ignore hyphens, so "0-306-40615-2" takes the single-page ISBN path.
                if (CheckISBN10(strQueryItem) || CheckISBN13(strQueryItem))
                {
                    // Hyphens are removed here because the checks accept them but the URL takes
                    // bare digits.
                    GetPage(strBarnesSearchISBN + strQueryItem.Replace("-", string.Empty));
                    ParsePage();
                }
                else
                {
                    // Any text that fails both checksums is treated as title keywords.
                    GetPage(strBarnesSearchTitle + HttpUtility.UrlEncode(strQueryItem));
                    FindListISBNs();
                    foreach (string isbn in listIsbns)
                    {
                        GetPage(strBarnesSearchISBN + isbn);
                        ParsePage();
                    }
                }
                // The empty document with its Books root is what FillXmlfromResult later fills
                // through DocumentElement.
                xml = new XmlDocument();
                XmlDeclaration xmldecl = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
                xml.AppendChild(xmldecl);
                XmlElement root = xml.CreateElement("Books");
                xml.AppendChild(root);
            }
        }

        #region HTML Parsing

        /// <summary>
        /// A fresh buffer is created before the download. If the download or decoding fails, the
        /// exception is swallowed and sbBarnes stays empty, which ParsePage treats as nothing to
        /// parse.
        /// </summary>
        private void GetPage(string url)
        {
            sbBarnes = new StringBuilder();
            using (WebClient webclient = new WebClient())
            {
                Stream strmData = null;
                StreamReader rdrPage = null;
                try
                {
                    strmData = webclient.OpenRead(url);
                    rdrPage = new StreamReader(strmData, Encoding.GetEncoding(1251));
                    sbBarnes.Append(rdrPage.ReadToEnd());
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (rdrPage != null)
                    {
                        rdrPage.Close();
                    }
                    if (strmData != null)
                    {
                        strmData.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Clears earlier ISBNs and then scans the current page. A results page can link the same
        /// EAN more than once, so repeats are skipped.
        /// </summary>
        private void FindListISBNs()
        {
            listIsbns.Clear();
            Regex regListISBNs = new Regex(Barnes.regListISBNs);
            if (regListISBNs.IsMatch(sbBarnes.ToString()))
            {
                MatchCollection mcListISBNs = regListISBNs.Matches(sbBarnes.ToString());
                foreach (Match mISBNs in mcListISBNs)
                {
                    string strItemISBN = mISBNs.Groups[1].Value;
                    if (!listIsbns.Contains(strItemISBN))
                        listIsbns.Add(strItemISBN);
                }
            }
        }


        #endregion

        #region XML Parsing

        /// <summary>
        /// The element is created through xml, so the document must exist before this is called.
        /// </summary>
        private void CreateNode(XmlElement xmlElem, string ElementName, string InnerText)
        {
            // Throws for a null parent before any child element is created.
            if (xmlElem == null)
                throw new ArgumentNullException("xmlElem");

            XmlElement xmlChild = xml.CreateElement(ElementName);
            xmlChild.InnerText = InnerText;
            // Normalize merges adjacent text nodes under the new element.
            xmlChild.Normalize();
            xmlElem.AppendChild(xmlChild);
        }

        /// <summary>
        /// Fill returned XML from List of results
        /// </summary>
        private void FillXmlfromResult()
        {
            // IDs are 1-based, so the third result becomes Item ID="3".
            for (int i = 0; i < listResults.Count; i++)
            {
                XmlElement xmlElem, xmlAuthor;
                xmlElem = xml.CreateElement("Item");
                xmlElem.SetAttribute("ID", (i + 1).ToString());

                CreateNode(xmlElem, "Title", listResults[i].Title);
                // Writes one Author element per author, in the order ParsePage found them.
                foreach (string strAuthor in listResults[i].Authors)
                {
                    xmlAuthor = xml.CreateElement("Author");
                    xmlAuthor.InnerText = strAuthor;
                    xmlAuthor.Normalize();
                    xmlElem.AppendChild(xmlAuthor);
                }

                CreateNode(xmlElem, "ISBN", listResults[i].ISBN);
                CreateNode(xmlElem, "ISBN13", listResults[i].ISBN13);
                CreateNode(xmlElem, "Publisher", listResults[i].Publisher);
                CreateNode(xmlElem, "Serie", listResults[i].Serie);
                CreateNode(xmlElem, "PublicationDate", listResults[i].PublicationDate);
                CreateNode(xmlElem, "NumberOfPages", listResults[i].NumberOfPages);
                CreateNode(xmlElem, "DetailPageURL", listResults[i].DetailUrl);

                CreateNode(xmlElem, "SmallImage", listResults[i].SmallImage);
                CreateNode(xmlElem, "LargeImage", listResults[i].LargeImage);
                CreateNode(xmlElem, "LargeBackImage", listResults[i].BackImage);

                CreateNode(xmlElem, "FormattedPrice", listResults[i].FormatedPrice);
                // The TOC was HTML-encoded in ParsePage and is set here as InnerText, so its
                // markup stays as escaped text.
                CreateNode(xmlElem, "TOC", listResults[i].TOC);

                CreateNode(xmlElem, "Binding", listResults[i].Binding);
                CreateNode(xmlElem, "Edition", listResults[i].Edition);

                XmlElement xmlAnnotation;
                xmlAnnotation = xml.CreateElement("Description");
                // The synopsis was HTML-encoded in ParsePage. Parsing it as InnerXml turns the
                // entities back, so the element's text equals the raw synopsis markup.
                xmlAnnotation.InnerXml = listResults[i].Descriptions;
                xmlAnnotation.Normalize();
                xmlElem.AppendChild(xmlAnnotation);
                // This appends to the Books root, which exists only if the constructor built the
                // document.
                xml.DocumentElement.AppendChild(xmlElem);
            }
        }

        public static string GetDesription()
        {
            return strDescription;
        }

        #endregion

        #region Regexes and parsing pages

        /// <summary>
        /// Returns group 1 of the first match in the current buffer, or an empty string when
        /// nothing matches. For example, regEdition on "&gt;Edition Number: 2&lt;" gives "2".
        /// </summary>
        private string FindItemsWebPage(string regex)
        {
            string sresult = string.Empty;
            Regex regexPage = new Regex(regex);
            if (regexPage.IsMatch(sbBarnes.ToString()))
            {
                sresult = regexPage.Match(sbBarnes.ToString()).Groups[1].Value;
            }
            return sresult;
        }

        public void ParsePage()
        {
            // An empty buffer, such as one left by a failed download, adds no result.
            if (!string.IsNullOrEmpty(sbBarnes.ToString()))
            {
                Result result = new Result();
                
                // Trimmed because the captures keep the whitespace around the tag text.
                result.Title = FindItemsWebPage(regTitle).Trim();
                result.ISBN13 = FindItemsWebPage(regISBN13).Trim();
                result.ISBN = FindItemsWebPage(regISBN).Trim();
                // Each missing ISBN form is derived from the other. For example, ISBN "0306406152"
                // alone yields ISBN13 "9780306406157".
                if (string.IsNullOrEmpty(result.ISBN13) && !string.IsNullOrEmpty(result.ISBN))
                    result.ISBN13 = Barnes.ConvertISBN10toISBN13(result.ISBN);
                if (!string.IsNullOrEmpty(result.ISBN13) && string.IsNullOrEmpty(result.ISBN))
                    result.ISBN = Barnes.ConvertISBN13toISBN10(result.ISBN13);
                result.Publisher = FindItemsWebPage(regPublisher).Trim();

                result.Edition = FindItemsWebPage(regEdition).Trim();
                result.FormatedPrice = FindItemsWebPage(regPrice).Trim();
                if (string.IsNullOrEmpty(result.FormatedPrice))
                    result.FormatedPrice = FindItemsWebPage(regPriceType2).Trim();
                result.Binding = FindItemsWebPage(regBinding).Trim();
                result.Serie = FindItemsWebPage(regSerie).Trim();
                result.NumberOfPages = FindItemsWebPage(regNumberofPages).Trim();
                // The detail URL is built from ISBN13, not from the user's original query.
                result.DetailUrl = Barnes.strBarnesSearchISBN + result.ISBN13;
                result.SmallImage = FindItemsWebPage(regSmallImage);

                string pubDate = FindItemsWebPage(regDate);
                // Read in the invariant (US) form whatever the current culture. A missing date stays
                // empty and an unrecognized one is kept as written.
                DateTime date;
                if (DateTime.TryParse(pubDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    result.PublicationDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                    result.PublicationDate = pubDate.Trim();

                // Removes CRLF pairs first and then lone LF characters, so the single-line
                // synopsis and TOC patterns can span the whole block.
                sbBarnes.Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                string toc = FindItemsWebPage(Barnes.regTOC);
                result.TOC = HttpUtility.HtmlEncode(toc);

                string descriptions = FindItemsWebPage(Barnes.regDescription);
                result.Descriptions = HttpUtility.HtmlEncode(descriptions);

                //Find authors
                string authorsString = FindItemsWebPage(Barnes.regAuthorsPage);
                Regex regAuthors = new Regex(Barnes.regAuthors);
                if (regAuthors.IsMatch(authorsString))
                {
                    MatchCollection mcAuthors = regAuthors.Matches(authorsString);
                    foreach (Match mAuthors in mcAuthors)
                    {
                        string strItemAuthor = mAuthors.Groups[1].Value;
                        if (!result.Authors.Contains(strItemAuthor))
                            result.Authors.Add(strItemAuthor);
                    }
                }
                // These GetPage calls overwrite sbBarnes, so every field taken from the detail
                // page must be read before this point.
                GetPage(Barnes.strBarnesImageViewer + result.ISBN13 + "&MICTID=27");
                result.LargeImage = FindItemsWebPage(Barnes.regLargeImage);

                GetPage(Barnes.strBarnesImageViewer + result.ISBN13 + "&MICTID=28");
                result.BackImage = FindItemsWebPage(Barnes.regBackImage);

                // The result is added even when some of its fields matched nothing and are empty
                // strings.
                listResults.Add(result);
            }
        }


        /// <summary>
        /// The function return the XML as XmlDocument for future work.
        /// </summary>
        /// <returns>Xml Document with results</returns>
        public XmlDocument ReturnData()
        {
            // Each call appends another full set of Item elements to the same document.
            FillXmlfromResult();
            return xml;
        }


        #endregion

        #region ISBN -10/-13 Analisys

        /// <summary>
        /// Weights the first nine digits from 10 down to 2. The check digit must equal 11 minus the
        /// sum mod 11, with X meaning 10. For "0306406152" the sum is 130, 130 mod 11 is 9, and 11
        /// - 9 = 2, which matches the last digit.
        /// </summary>
        public static bool CheckISBN10(string isbn)
        {
            isbn = isbn.Replace("-", string.Empty);
            if (string.IsNullOrEmpty(isbn) || isbn.Length != 10)
                return false;

            int WeightedSum = 0;
            int counter = 10;
            char[] Chars = isbn.ToCharArray();
            for (int i = 0; i < (Chars.Length - 1); i++)
            {
                int intValue;
                if (Char.IsDigit(Chars[i]))
                    intValue = Convert.ToInt32(Chars[i].ToString());
                else
                    return false;
                WeightedSum = WeightedSum + intValue * counter;
                counter--;
            }

            int CheckDigit;
            int Digit = (11 - WeightedSum % 11);
            // The X check digit is accepted in either case.
            if (string.Compare(isbn.Substring(9, 1).ToUpper(), "X") == 0)
                CheckDigit = 10;
            else CheckDigit = Convert.ToInt32(isbn.Substring(9, 1));

            // A weighted sum divisible by 11 gives 11 here, which corresponds to a check digit of
            // 0.
            if (Digit == 11 && CheckDigit == 0)
                return true;

            if (CheckDigit == Digit)
                return true;

            return false;
        }

        /// <summary>
        /// Like the ISBN-10 check, this one accepts hyphens. Odd positions have weight 1
        /// and even positions weight 3, and the check digit brings the total to a multiple of 10.
        /// For example, 9780306406157: the sum is 93, and 10 - 3 = 7.
        /// </summary>
        private static bool CheckISBN13(string isbn13)
        {
            isbn13 = isbn13.Replace("-", string.Empty);
            if (isbn13.Length != 13)
                return false;

            char[] Chars = isbn13.ToCharArray();

            int WeightedSum = 0;
            // i is the 1-based position, so the loop weights the first 12 characters and excludes
            // the check digit.
            for (int i = 1; i < Chars.Length; i++)
            {
                if (!Char.IsDigit(Chars[i - 1]))
                    return false;
                int ValueInt = Convert.ToInt32(Chars[i - 1].ToString());
                if (i % 2 == 0) WeightedSum += ValueInt * 3; else WeightedSum += ValueInt;
            }

            int CheckDigit = Convert.ToInt32(isbn13.Substring(12, 1));

            int Digit = 10 - WeightedSum % 10;

            // A weighted sum divisible by 10 gives 10 here, which corresponds to a check digit of
            // 0.
            if (Digit == 10 && CheckDigit == 0) return true;

            if (CheckDigit == Digit) return true;

            return false;
        }

        /// <summary>
        /// Prefixes 978 to the first nine digits, drops the old check digit and computes a new one.
        /// "0306406152" becomes "978030640615" with sum 93, so it gets check digit 7.
        /// </summary>
        private static string ConvertISBN10toISBN13(string isbn10)
        {
            // A wrong length returns a message instead of an ISBN, and ParsePage stores that
            // message as is.
            if (isbn10.Length != 10)
                return "Not Correct ISBN";

            string isbn13 = "978" + isbn10.Substring(0, 9);

            char[] Chars = isbn13.ToCharArray();

            int WeightedSum = 0;
            for (int i = 1; i < Chars.Length + 1; i++)
            {
                int ValueInt = Convert.ToInt32(Chars[i - 1].ToString());
                if (i % 2 == 0) WeightedSum += ValueInt * 3; else WeightedSum += ValueInt;
            }

            int CheckDigit = 10 - WeightedSum % 10;

            // Without this line, a sum divisible by 10 would give a check digit of 10 instead of
            // 0.
            if (WeightedSum % 10 == 0) CheckDigit = 0;

            return isbn13 + CheckDigit;
        }

        /// <summary>
        /// Only 978-prefixed numbers convert; other prefixes return a message. "9780306406157"
        /// keeps "030640615", which has weighted sum 130 and check digit 2.
        /// </summary>
        private static string ConvertISBN13toISBN10(string isbn13)
        {
            if (isbn13.Length != 13)
                return "Not Correct ISBN";
            if (isbn13.Substring(0, 3) != "978")
                return "This ISBN Cann't Converet to ISBN-10";

            string isbn10 = isbn13.Substring(3, 9);

            char[] Chars = isbn10.ToCharArray();

            int WeightedSum = 0;
            int Counter = 10;
            for (int i = 0; i < Chars.Length; i++)
            {
                int ValueInt = Convert.ToInt32(Chars[i].ToString());
                WeightedSum += ValueInt * Counter;
                Counter--;
            }

            int CheckDigit = 11 - WeightedSum % 11;

            // A remainder of 1 gives 10, which is written as "X". A remainder of 0 gives 11, which
            // is written as "0".
            switch (CheckDigit)
            {
                case (10):
                    isbn10 = isbn10 + "X";
                    break;
                case (11):
                    isbn10 = isbn10 + 0;
                    break;
                default:
                    isbn10 = isbn10 + CheckDigit;
                    break;
            }
            return isbn10;
        }
        #endregion
    }
}
