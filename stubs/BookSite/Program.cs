// Stand-in for the bookstore's search site. It serves the detail, results and image viewer pages
// that the Barnes library reads, made from the books in catalogue.json, and is reached as the
// HTTP proxy that the library's requests go through: dotnet run --project stubs/BookSite -- PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BookSite
{
    public class Book
    {
        public string Isbn { get; set; }
        public string Isbn13 { get; set; }
        public bool ShowsIsbn { get; set; }
        public bool ShowsIsbn13 { get; set; }
        public string Title { get; set; }
        public List<string> Authors { get; set; }
        public string Binding { get; set; }
        public int Pages { get; set; }
        public string Publisher { get; set; }
        public string PubDate { get; set; }
        public string Edition { get; set; }
        public string Price { get; set; }
        public int PriceForm { get; set; }
        public string Series { get; set; }
        public List<string> Synopsis { get; set; }
        public List<string> Toc { get; set; }
    }

    public static class Site
    {
        private const string Search = "http://search.barnesandnoble.com/booksearch/";
        private const string Images = "http://search.barnesandnoble.com/images/";

        /// <summary>
        /// Starts answering on every address at the port, one request at a time, in the background.
        /// </summary>
        public static void Start(int port)
        {
            List<Book> books = JsonSerializer.Deserialize<List<Book>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                    Serve(listener.GetContext(), books);
            });
        }

        private static void Serve(HttpListenerContext context, List<Book> books)
        {
            var query = context.Request.QueryString;
            string page;
            switch (context.Request.Url.AbsolutePath.ToLowerInvariant())
            {
                case "/booksearch/isbninquiry.asp":
                    page = Detail(Find(books, query["ISBN"]));
                    break;
                case "/booksearch/results.asp":
                    page = Results(books, query["WRD"] ?? string.Empty);
                    break;
                case "/booksearch/imageviewer.asp":
                    page = Viewer(Find(books, query["ean"]), query["MICTID"]);
                    break;
                default:
                    page = null;
                    break;
            }
            using (HttpListenerResponse response = context.Response)
            {
                if (page == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] body = CodePagesEncodingProvider.Instance.GetEncoding(1251).GetBytes(page);
                response.ContentType = "text/html; charset=windows-1251";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static Book Find(List<Book> books, string isbn)
        {
            return books.FirstOrDefault(b => b.Isbn == isbn || b.Isbn13 == isbn);
        }

        private static string Link(string parameter, string text)
        {
            return "<a href=\"" + Search + "results.asp?" + parameter + "=" + WebUtility.UrlEncode(text)
                + "\" class=\"\">" + text + "</a>";
        }

        private static string Detail(Book book)
        {
            if (book == null)
                return null;
            List<string> lines = new List<string>
            {
                "<html><head><title>Barnes&nbsp;&amp;&nbsp;Noble.com - Books: " + book.Title + "</title></head><body>",
                "<h1>" + book.Title + "</h1>",
                "<em class=\"nl\">by " + string.Join(", ", book.Authors.Select(a => Link("ATH", a))) + "</em>",
                "<img border=\"0\" src=\"" + Images + book.Isbn13 + "s.jpg\" alt=\"Cover Image\" />",
                book.PriceForm == 2
                    ? "<ul class=\"price-list3\"><li>Our Price: " + book.Price + "</li></ul>"
                    : "<ul class=\"price-list3\"><li><strong>" + book.Price + "</strong></li></ul>",
                "<ul>"
            };
            if (book.ShowsIsbn)
                lines.Add("<li>ISBN: <a href=\"" + Search + "isbninquiry.asp?ISBN=" + book.Isbn + "\">" + book.Isbn + "</a></li>");
            if (book.ShowsIsbn13)
                lines.Add("<li>ISBN-13: <a href=\"" + Search + "isbninquiry.asp?ISBN=" + book.Isbn13 + "\">" + book.Isbn13 + "</a></li>");
            lines.Add("<li>Format: " + book.Binding + ", " + book.Pages + "pp</li>");
            lines.Add("<li class=\"publisher\">Publisher: " + book.Publisher + "</li>");
            if (!string.IsNullOrEmpty(book.PubDate))
                lines.Add("<li class=\"pubDate\">Pub. Date: " + book.PubDate + "</li>");
            lines.Add("<li>Edition Number: " + book.Edition + "</li>");
            if (!string.IsNullOrEmpty(book.Series))
                lines.Add("<li>Series: " + Link("SER", book.Series) + "</li>");
            lines.Add("</ul>");
            lines.Add("<div class=\"synopsis\"><h3>Synopsis</h3>");
            lines.AddRange(book.Synopsis.Select(p => "<p>" + p + "</p>"));
            lines.Add("</div>");
            lines.Add("<div id=\"toc\" class=\"toc\">");
            lines.AddRange(book.Toc.Select(t => t + "<br />"));
            lines.Add("</div>");
            lines.Add("</body></html>");
            return string.Join("\r\n", lines);
        }

        private static string Results(List<Book> books, string words)
        {
            StringBuilder page = new StringBuilder("<html><head><title>Search results</title></head><body>\r\n");
            string[] wanted = words.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);
            int item = 0;
            foreach (Book book in books.Where(b => wanted.All(w => b.Title.Contains(w, StringComparison.OrdinalIgnoreCase))))
            {
                item++;
                string href = Search + "isbnInquiry.asp?z=y&amp;EAN=" + book.Isbn13 + "&amp;itm=" + item + "\"";
                page.Append("<a href=\"" + href + "><img src=\"" + Images + book.Isbn13 + "s.jpg\" /></a>\r\n");
                page.Append("<a href=\"" + href + ">" + book.Title + "</a>\r\n");
            }
            if (item == 0)
                page.Append("<p>No results.</p>\r\n");
            return page.Append("</body></html>").ToString();
        }

        // MICTID 28 shows the back cover and anything else the front.
        private static string Viewer(Book book, string view)
        {
            if (book == null)
                return null;
            bool back = view == "28";
            return "<html><body>\r\n"
                + "<div id=\"LARGE_IMAGE\" style=\"display: " + (back ? "none" : "block") + ";\"><img src=\""
                + Images + book.Isbn13 + "l.jpg\" alt=\"Cover Image\" /></div>\r\n"
                + "<div id=\"BACK_IMAGE\" style=\"display: " + (back ? "block" : "none") + ";\"><img src=\""
                + Images + book.Isbn13 + "b.jpg\" alt=\"Back Cover\" /></div>\r\n"
                + "</body></html>";
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Site.Start(port);
            Console.WriteLine("Serving the bookstore's pages as a proxy on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
