namespace EasySaver.Model
{
    /// <summary>
    /// What the recommendations page shows: the host's item as XML and the products found for it.
    /// </summary>
    public class RecommendedProductsModel
    {
        public string ItemStr { get; set; }
        public System.Collections.Generic.List<MatchingProduct> MatchingProducts { get; set; }
    }
}
