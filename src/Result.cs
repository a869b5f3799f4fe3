using System.Collections.Generic;

namespace Barnes
{
    /// <summary>
    /// Data for one parsed book. Every field is a string taken directly from page text, and empty
    /// means not found. ParsePage never sets CategoryId, ProductId, Length, Width or Height, so
    /// they stay null.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Initialized here so that ParsePage can add authors without null checks. The setter can
        /// still replace the list with null.
        /// </summary>
        private List<string> authors = new List<string>();
        private string descriptions;

        
        private string categoryId;
        private string productId;
        private string title;
        private string publisher;
        private string binding;
        private string publicationDate;
        private string toc;
        private string numberOfPages;
        private string isbn;
        private string isbn13;
        private string edition;
        private string length;
        private string width;
        private string height;
        private string smallImage;
        private string largeImage;
        private string backImage;
        private string detailUrl;
        private string formatedPrice;
        private string serie;


        /// <summary>
        /// This properties returns List with all book's authors
        /// </summary>
        public List<string> Authors
        {
            get { return authors; }
            set { authors = value; }
        }

        /// <summary>
        /// This properties returns book's description
        /// </summary>
        public string Descriptions
        {
            // Holds HTML-encoded text, which becomes the Description element's InnerXml when the
            // XML is built.
            get { return descriptions; }
            set { descriptions = value; }
        }

        /// <summary>
        /// This properties returns book's CategoryID
        /// </summary>
        public string CategoryId
        {
            get { return categoryId; }
            set { categoryId = value; }
        }

        /// <summary>
        /// This properties returns book's ProductID
        /// </summary>
        public string ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        /// <summary>
        /// This properties returns book's Title
        /// </summary>
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// This properties returns book's Publisher
        /// </summary>
        public string Publisher
        {
            get { return publisher; }
            set { publisher = value; }
        }

        /// <summary>
        /// This properties returns book's Binding
        /// </summary>
        public string Binding
        {
            get { return binding; }
            set { binding = value; }
        }

        /// <summary>
        /// This properties returns book's PublicationDate
        /// </summary>
        public string PublicationDate
        {
            // Stored as yyyy-MM-dd when parsed from a page.
            get { return publicationDate; }
            set { publicationDate = value; }
        }

        /// <summary>
        /// This properties returns book's TOC
        /// </summary>
        public string TOC
        {
            get { return toc; }
            set { toc = value; }
        }

        /// <summary>
        /// This properties returns book's Number of pages
        /// </summary>
        public string NumberOfPages
        {
            get { return numberOfPages; }
            set { numberOfPages = value; }
        }

        /// <summary>
        /// This properties returns book's ISBN
        /// </summary>
        public string ISBN
        {
            // May hold a conversion message instead of an ISBN when it was derived and the
            // conversion failed.
            get { return isbn; }
            set { isbn = value; }
        }


        /// <summary>
        /// This properties returns book's ISBN13
        /// </summary>
        public string ISBN13
        {
            get { return isbn13; }
            set { isbn13 = value; }
        }

        /// <summary>
        /// This properties returns book's edition
        /// </summary>
        public string Edition
        {
            get { return edition; }
            set { edition = value; }
        }

        /// <summary>
        /// This properties returns book's Length
        /// </summary>
        public string Length
        {
            get { return length; }
            set { length = value; }
        }

        /// <summary>
        /// This properties returns book's Width
        /// </summary>
        public string Width
        {
            get { return width; }
            set { width = value; }
        }

        /// <summary>
        /// This properties returns book's Height
        /// </summary>
        public string Height
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// This properties returns book's Smallimage URL
        /// </summary>
        public string SmallImage
        {
            get { return smallImage; }
            set { smallImage = value; }
        }

        /// <summary>
        /// This properties returns book's Largeimage URL
        /// </summary>
        public string LargeImage
        {
            get { return largeImage; }
            set { largeImage = value; }
        }

        /// <summary>
        /// This properties returns book's LargeBackimage URL
        /// </summary>
        public string BackImage
        {
            get { return backImage; }
            set { backImage = value; }
        }

        /// <summary>
        /// This properties returns book's Detail page URL
        /// </summary>
        public string DetailUrl
        {
            get { return detailUrl; }
            set { detailUrl = value; }
        }

        /// <summary>
        /// This properties returns book's price
        /// </summary>
        public string FormatedPrice
        {
            get { return formatedPrice; }
            set { formatedPrice = value; }
        }

        /// <summary>
        /// This properties returns book's serie
        /// </summary>
        public string Serie
        {
            get { return serie; }
            set { serie = value; }
        }
        
        /// <summary>
        /// Results with the same ProductId are equal. Scraped results never set it, so each of
        /// them equals only itself. A non-Result argument throws InvalidCastException, and null
        /// throws NullReferenceException.
        /// </summary>
        public override bool Equals(object obj)
        {
            Result r = (Result)obj;
            if (r == this || (r.ProductId != null && r.ProductId == this.ProductId))
                return true;
            return false;
        }

        /// <summary>
        /// Follows Equals: the ProductId's hash when it is set, else the reference-based hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ProductId != null ? ProductId.GetHashCode() : base.GetHashCode();
        }
    }
}
