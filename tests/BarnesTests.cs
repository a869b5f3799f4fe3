/*
 * Runs the Barnes library end to end against the BookSite server and checks the XML it builds.
 * SiteFixture picks a free loopback port, starts the server there and makes it the process-wide
 * default web proxy, so the library's requests for the bookstore's URLs are answered locally from
 * the served catalogue. LookupTests read the XmlDocument from ReturnData, expecting a Books root
 * with one Item per book found. QueryTests need no server and cover the empty query, the ISBN-10
 * check and Result equality.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace Barnes.Tests
{
    /// <summary>
    /// Starts the stand-in site on a free port and sends the library's requests through it.
    /// </summary>
    public class SiteFixture
    {
        public SiteFixture()
        {
            // Binding port 0 makes the system pick an unused port, which is read back from the
            // endpoint; the probe is stopped first so Site.Start can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BookSite.Site.Start(port);
            // The default proxy is global, so it stays set for every later test in the process,
            // including QueryTests.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }
    }

    public class LookupTests : IClassFixture<SiteFixture>
    {
        private static XmlNode[] Items(string query)
        {
            // The root is checked to be Books even when no Item is found, so an empty result still
            // has to be a well-formed document.
            XmlDocument books = new Barnes(query).ReturnData();
            Assert.Equal("Books", books.DocumentElement.Name);
            return books.DocumentElement.SelectNodes("Item").Cast<XmlNode>().ToArray();
        }

        private static string[] Texts(XmlNode[] items, string element)
        {
            // item[element] is the first child with that name; a missing element gives null here
            // and the test fails with a NullReferenceException.
            return items.Select(item => item[element].InnerText).ToArray();
        }

        [Theory]
        [InlineData("0306406152")]
        [InlineData("9780306406157")]
        public void LooksUpOneBookByIsbn(string isbn)
        {
            // The site writes US dates, which a day-first culture must not swap.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The theory runs the 10-digit and the 13-digit form, and both must give the same
            // single book.
            XmlNode item = Assert.Single(Items(isbn));
            const string images = "http://search.barnesandnoble.com/images/9780306406157";
            string[] expected =
            {
                "Title", "Algorithms of the Quiet Garden", "ISBN", "0306406152", "ISBN13", "9780306406157",
                "Publisher", "Lantern House", "Serie", "Garden Science", "PublicationDate", "2003-05-01",
                "NumberOfPages", "412", "Binding", "Hardcover", "FormattedPrice", "$24.95", "Edition", "2",
                "DetailPageURL", "http://search.barnesandnoble.com/booksearch/isbninquiry.asp?ISBN=9780306406157",
                "SmallImage", images + "s.jpg", "LargeImage", images + "l.jpg", "LargeBackImage", images + "b.jpg",
                "TOC", "1. Planting&lt;br /&gt;2. Pruning&lt;br /&gt;3. Harvest&lt;br /&gt;",
                "Description", "<p>Seeds, paths and weeds as problems to solve.</p><p>With exercises for each season.</p>"
            };
            // expected holds name and value pairs, so i steps by two: at i = 0, Title must read
            // Algorithms of the Quiet Garden. InnerText undoes one level of escaping, so the TOC
            // text still holds &lt;br /&gt;, while Description holds literal p tags.
            for (int i = 0; i < expected.Length; i += 2)
                Assert.Equal(expected[i + 1], item[expected[i]].InnerText);
            Assert.Equal(new[] { "Mara Quill", "Tobias Fenn" }, item.SelectNodes("Author").Cast<XmlNode>().Select(a => a.InnerText));
        }

        [Fact]
        public void SearchesByTitleWordsOneItemPerBook()
        {
            XmlNode[] items = Items("algorithms");
            Assert.Equal(new[] { "1", "2" }, items.Select(item => item.Attributes["ID"].Value));
            Assert.Equal(new[] { "9780306406157", "9781558608320" }, Texts(items, "ISBN13"));
            // Adding words narrows the hits: only the second book matches this query.
            Assert.Equal(new[] { "9781558608320" }, Texts(Items("algorithms & data"), "ISBN13"));
        }

        [Fact]
        public void DerivesTheMissingIsbnAndReadsTheSecondPriceForm()
        {
            XmlNode onlyIsbn10 = Assert.Single(Items("155860832X"));
            // 978 plus 155860832 with weights 1,3,1,3… sums to 120, so the EAN-13 check digit is
            // 0.
            Assert.Equal("9781558608320", onlyIsbn10["ISBN13"].InnerText);
            Assert.Equal("http://search.barnesandnoble.com/images/9781558608320l.jpg", onlyIsbn10["LargeImage"].InnerText);

            XmlNode onlyIsbn13 = Assert.Single(Items("9781934562789"));
            // 193456278 with weights 10 down to 2 sums to 248, which is 6 mod 11, so the check
            // digit is 11 − 6 = 5.
            Assert.Equal("1934562785", onlyIsbn13["ISBN"].InnerText);
            Assert.Equal("$9.99", onlyIsbn13["FormattedPrice"].InnerText);
            // A book with no publication date still gets the element, left empty.
            Assert.Equal(string.Empty, onlyIsbn13["PublicationDate"].InnerText);
        }

        [Fact]
        public void UnknownIsbnAndSearchWithoutHitGiveNoItem()
        {
            // Neither case gives null; both give a Books root without Item children.
            Assert.Empty(Items("0123456789"));
            Assert.Empty(Items("garden maps"));
        }
    }

    public class QueryTests
    {
        [Fact]
        public void EmptyQueryReturnsNull()
        {
            // The empty query gives null, not an empty Books document.
            Assert.Null(new Barnes(string.Empty).ReturnData());
        }

        /// <summary>
        /// Weights 10 down to 1 must sum to a multiple of 11: 1558608370 sums to 242. Hyphens are
        /// accepted and X is allowed as the check digit; a wrong check digit, nine digits or a
        /// letter inside fail.
        /// </summary>
        [Theory]
        [InlineData("0306406152", true)]
        [InlineData("0-306-40615-2", true)]
        [InlineData("155860832X", true)]
        [InlineData("1558608370", true)]
        [InlineData("0306406153", false)]
        [InlineData("030640615", false)]
        [InlineData("03064A6152", false)]
        public void ChecksIsbn10(string isbn, bool valid)
        {
            Assert.Equal(valid, Barnes.CheckISBN10(isbn));
        }

        [Fact]
        public void ResultsWithoutProductIdAreDistinct()
        {
            // List.Remove finds its target through Equals, so removing second leaves first only if
            // two Results without a product id are not equal.
            Result first = new Result(), second = new Result();
            List<Result> results = new List<Result> { first, second };
            results.Remove(second);
            Assert.Same(first, Assert.Single(results));
        }
    }
}
