/*
 * Wraps one MatchingProduct for WPF binding and raises PropertyChanged from every setter. Setting
 * the product computes the savings text once from the list and sale prices and resets the cart
 * flags to show Add to Cart and hide In Cart. Most item properties pass straight through to the
 * wrapped product. item_sale_price instead reformats the stored string as currency on each read.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace EasySaver.ViewModel
{
    public class MatchingProductViewModel : INotifyPropertyChanged
    {
        #region private fields...
        private MatchingProduct _matchingProduct;
        private bool _addToCart;
        private Visibility _addToCartVisible;
        private Visibility _inCartVisible;
        /// <summary>
        /// Written only by the MatchingProduct setter and the savings property; later price changes
        /// do not recompute it.
        /// </summary>
        private string _savings;
        #endregion

        #region event
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region ctor
        public MatchingProductViewModel(MatchingProduct match)
        {
            this.MatchingProduct = match;
        }
        #endregion

        public MatchingProduct MatchingProduct
        {
            get { return _matchingProduct; }
            set
            {
                _matchingProduct = value;
                double dSavings = 0;
                double dListPrice = 0;
                double dSalesPrice = 0;
                try
                {
                    // Parsed with the current culture. A null or non-numeric price lands in the
                    // catch and gives 0 savings. Example: list "12.50" and sale "10.00" give 2.50;
                    // list "8" and sale "9" give -1, which is clamped to 0.
                    dListPrice = double.Parse(value.item_list_price);
                    dSalesPrice = double.Parse(value.item_sale_price);
                    dSavings = dListPrice - dSalesPrice;
                    if (dSavings < 0)
                    {
                        dSavings = 0;
                    }
                }
                catch (Exception)
                {
                    dSavings = 0;
                }
                // The {0:C} format uses the current culture, so 2.5 shows as "$2.50" under en-US.
                savings = string.Format("{0:C}", dSavings);
                // A newly set product always starts out as not in the cart, whatever the flags
                // were for the previous product.
                AddToCartVisible = Visibility.Visible;
                InCartVisible = Visibility.Collapsed;
                NotifyPropertyChanged("MatchingProduct");
            }
        }

        public string item_description
        {
            get { return _matchingProduct.item_description; }
            set
            {
                _matchingProduct.item_description = value;
                NotifyPropertyChanged("item_description");
            }
        }

        public string item_id
        {
            get { return _matchingProduct.item_id; }
            set
            {
                _matchingProduct.item_id = value;
                NotifyPropertyChanged("item_id");
            }
        }

        /// <summary>
        /// Changing a price through these setters leaves savings as it was computed when the
        /// product was set.
        /// </summary>
        public string item_list_price
        {
            get { return _matchingProduct.item_list_price; }
            set
            {
                _matchingProduct.item_list_price = value;
                NotifyPropertyChanged("item_list_price");
            }
        }

        public string item_manufacturer
        {
            get { return _matchingProduct.item_manufacturer; }
            set
            {
                _matchingProduct.item_manufacturer = value;
                NotifyPropertyChanged("item_manufacturer");
            }
        }

        public string item_manufacturer_part_number
        {
            get { return _matchingProduct.item_manufacturer_part_number; }
            set
            {
                _matchingProduct.item_manufacturer_part_number = value;
                NotifyPropertyChanged("item_manufacturer_part_number");
            }
        }

        public string item_picture
        {
            get { return _matchingProduct.item_picture; }
            set
            {
                _matchingProduct.item_picture = value;
                NotifyPropertyChanged("item_picture");
            }
        }

        public string item_sale_price
        {
            get
            {
                // A read requires the stored sale price to parse in the current culture. The value
                // is reformatted, so "10" reads back as "$10.00" under en-US.
                double price = double.Parse(_matchingProduct.item_sale_price);
                return string.Format("{0:C}", price);
            }
            set
            {
                _matchingProduct.item_sale_price = value;
                NotifyPropertyChanged("item_sale_price");
            }
        }

        public string savings
        {
            get 
            {
               return _savings;
            }
            set
            {
                _savings = value;
                NotifyPropertyChanged("savings");
            }
        }

        public string item_supplier_part_number
        {
            get { return _matchingProduct.item_supplier_part_number; }
            set
            {
                _matchingProduct.item_supplier_part_number = value;
                NotifyPropertyChanged("item_supplier_part_number");
            }
        }

        public string item_title
        {
            get { return _matchingProduct.item_title; }
            set
            {
                _matchingProduct.item_title = value;
                NotifyPropertyChanged("item_title");
            }
        }

        public bool AddToCart
        {
            get
            {
                return _addToCart;
            }
            set
            {
                _addToCart = value;
                NotifyPropertyChanged("AddToCart");
            }
        }

        public Visibility AddToCartVisible
        {
            get
            {
                return _addToCartVisible;
            }
            set
            {
                _addToCartVisible = value;
                NotifyPropertyChanged("AddToCartVisible");
            }
        }

        public Visibility InCartVisible
        {
            get
            {
                return _inCartVisible;
            }
            set
            {
                _inCartVisible = value;
                NotifyPropertyChanged("InCartVisible");
            }
        }

        /// <summary>
        /// Raises the event only when a handler is attached. Property names are passed as string
        /// literals, so renaming a property means updating its literal as well.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
