using System.Collections.Generic;

namespace EasySaver
{
    /// <summary>
    /// An item of the host's company file that the search service is asked about.
    /// </summary>
    public class QBItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One product the search service found, with the fields of its match as text.
    /// </summary>
    public class MatchingProduct
    {
        public string item_picture { get; set; }
        public string item_title { get; set; }
        public string item_id { get; set; }
        public string item_supplier_part_number { get; set; }
        public string item_list_price { get; set; }
        public string item_manufacturer { get; set; }
        public string item_description { get; set; }
        public string item_manufacturer_part_number { get; set; }
        public string item_sale_price { get; set; }
    }

    /// <summary>
    /// The reply to one query: its ID (the item's), the summary and the products found.
    /// </summary>
    public class RecommendedProduct
    {
        public string Id { get; set; }
        public List<MatchingProduct> matchingProducts { get; set; }
        public string Summary_timestamp { get; set; }
        public string Summary_queryDurationMS { get; set; }
        public string Summary_matchesReturned { get; set; }
        public string Summary_totalMatches { get; set; }
    }

    /// <summary>
    /// The savings total handed to the host, formatted as currency.
    /// </summary>
    public class PotentialSavings
    {
        public string strTimestamp;
        public string strSavings;
        public string strError;
    }
}
