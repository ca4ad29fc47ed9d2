/*
 * Backs a WPF recommendations panel. Its view model takes an item as an XML string, pulls the
 * item's name out as a search term, and exposes bindable visibility flags, texts and commands.
 * Setting IsDataSharing switches the info text and link text together. Setting MatchingProducts
 * turns on either the no-results flag or the see-more flag. Commands are built lazily and either
 * pass qbw: command strings to the client class or call the client field, and most user actions
 * also report a tracking code. Adding to cart runs through a callback: IsNotAddingToCart is
 * cleared before the request and set again when the callback runs.
 */
using RESTClientPelrotro = EasySaver.RESTClientKetera;

namespace EasySaver.ViewModel
{

    public class RecommendedProductsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The two info strings and two link texts are used in pairs: ON_INFO goes with TURN_OFF
        /// when data sharing is on, and OFF_INFO goes with TURN_ON when it is off.
        /// </summary>
        static string EASYSAVER_PREF_ON_INFO = "EasySaver has found the following items that are similar to yours.";
        static string EASYSAVER_PREF_OFF_INFO = "EasySaver finds discounted items that are similar to yours.  But EasySaver recommendations are turned OFF.  To turn it on, click the \"Turn On\" link below.";
        static string TURN_ON = "Turn On";
        static string TURN_OFF = "Turn Off";

        /// <summary>
        /// Each command field stays null until its property getter is first read, then holds that
        /// one instance.
        /// </summary>
        private System.Windows.Input.ICommand _addToCartCommand = null;
        private System.Windows.Input.ICommand _viewCartCommand = null;
        private System.Windows.Input.ICommand _searchPurchasingCenterCommand = null;
        private System.Windows.Input.ICommand _learnMoreCommand = null;
        private System.Windows.Input.ICommand _turnOffCommand = null;

        /// <summary>
        /// Item, its setter and UpdateRecommendations all dereference this model without a null
        /// check, so it must be assigned before any of them is used.
        /// </summary>
        private global::EasySaver.Model.RecommendedProductsModel _recommendedProductsModel;
        private System.Collections.Generic.List<MatchingProductViewModel> _matchingProducts;

        /// <summary>
        /// Starts true. AddToCartExecute clears it for the length of a cart request, and the
        /// request's callback sets it back.
        /// </summary>
        private bool _notAddingToCart;
        private bool _dataSharing;
        private bool _modal;
        private string _searchTerm;
        private string _infoText;
        private string _prefText;

        private System.Windows.Visibility	_noRecommendationsNoURLfound;
        private System.Windows.Visibility _noRecommendationsFound;
        private System.Windows.Visibility _loadingRecommendations;
        private System.Windows.Visibility _promptForDataSharing;

        private System.Windows.Visibility _seeMore;


        /// <summary>
        /// One client per view model, shared by the cart ID check, the cart URL lookup, adding to
        /// cart and refreshing recommendations.
        /// </summary>
        private RESTClientPelrotro _wsClient = new RESTClientPelrotro();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


        public RecommendedProductsViewModel()
        {
            _notAddingToCart = true;
            _dataSharing = false;
            _noRecommendationsNoURLfound = System.Windows.Visibility.Hidden;
            _noRecommendationsFound = System.Windows.Visibility.Hidden;
            _loadingRecommendations = System.Windows.Visibility.Hidden;
            _promptForDataSharing = System.Windows.Visibility.Hidden;

            // Unlike the other flags, SeeMore starts Collapsed, so it takes no layout space until
            // a non-empty product list arrives; Hidden elements keep their space.
            _seeMore = System.Windows.Visibility.Collapsed;

            // Matches _dataSharing being false, the same pair the IsDataSharing setter chooses for
            // false.
            _infoText = EASYSAVER_PREF_OFF_INFO;
            _prefText = TURN_ON;
        }

        public global::EasySaver.Model.RecommendedProductsModel RecommendedProductsModel
        {
            get { return _recommendedProductsModel; }
            set
            {
                _recommendedProductsModel = value;
                NotifyPropertyChanged("RecommendedProductsModel");

            }
        }

        public string Item
        {
            get { return _recommendedProductsModel.ItemStr; }
            set
            {
                try
                {
                    // ItemStr is stored before parsing, so the catch block below has to clear it
                    // again when parsing fails.
                    _recommendedProductsModel.ItemStr = value;

                    // An empty string is stored without parsing and leaves SearchTerm as it was. A
                    // null value throws here and lands in the catch.
                    if (!value.Equals(string.Empty))
                    {
                        // Example: "<item><name>Copy_x0020_Paper</name></item>" gives SearchTerm
                        // "Copy Paper", because DecodeName turns _x0020_ back into a space. With
                        // no name child, Element returns null, .Value throws, and the catch runs.
                        System.Xml.Linq.XElement xe = System.Xml.Linq.XElement.Parse(value);
                        SearchTerm = System.Xml.XmlConvert.DecodeName(xe.Element("name").Value);

                    }
                    NotifyPropertyChanged("Item");
                }
                catch (System.Exception)
                {
                    // Any failure clears the search term, the product lists in both the view model
                    // and the model, and the stored item. No "Item" change is raised on this path.
                    SearchTerm = string.Empty;
                    this.MatchingProducts = null;
                    _recommendedProductsModel.ItemStr = string.Empty;
                    _recommendedProductsModel.MatchingProducts = null;
                }
            }
        }
        public string SearchTerm
        {
            get { return _searchTerm; }
            set
            {
                // Null is normalised to empty, so the search command always has a string to
                // encode.
                if (value == null)
                    _searchTerm = string.Empty;
                else
                    _searchTerm = value;

                NotifyPropertyChanged("SearchTerm");
            }
        }

        public System.Collections.Generic.List<MatchingProductViewModel> MatchingProducts
        {
            get { return _matchingProducts; }
            set
            {
                _matchingProducts = value;

                // A null list is stored without touching any visibility. An empty list shows the
                // no-results flag and a non-empty one shows See More. Neither flag is reset here,
                // so a later list leaves an earlier flag as it was.
                if (_matchingProducts != null)
                {
                    if( _matchingProducts.Count == 0 )
                        this.NoRecommendationsFound = System.Windows.Visibility.Visible;
                    else
                        this.SeeMore = System.Windows.Visibility.Visible;
                }

                NotifyPropertyChanged("MatchingProducts");
            }
        }


        public bool IsNotAddingToCart
        {
            get { return _notAddingToCart; }
            set
            {
                _notAddingToCart = value;
                NotifyPropertyChanged("IsNotAddingToCart");
            }            
        }

    

		public System.Windows.Visibility NoRecommendationsNoURLfound
        {
            get { return _noRecommendationsNoURLfound; }
            set
            {
                _noRecommendationsNoURLfound = value;
                NotifyPropertyChanged("NoRecommendationsNoURLfound");
            }
        }

        public bool IsDataSharing
        {
            get { return _dataSharing; }
            set
            {
                _dataSharing = value;

                // The texts are assigned through their properties so that each raises its own
                // change notification.
                if (_dataSharing)
                {
                    this.PrefText = TURN_OFF;
                    this.InfoText = EASYSAVER_PREF_ON_INFO;

                }
                else
                {
                    this.PrefText = TURN_ON;
                    this.InfoText = EASYSAVER_PREF_OFF_INFO;
                }


                NotifyPropertyChanged("IsDataSharing");
            }
        }
        public bool IsNotModal
        {
            get { return _modal; }
            set
            {
                _modal = value;
                NotifyPropertyChanged("IsNotModal");
            }
        }

        public System.Windows.Visibility NoRecommendationsFound
        {
            get { return _noRecommendationsFound; }
            set
            {
                _noRecommendationsFound = value;
                NotifyPropertyChanged("NoRecommendationsFound");
            }
        }
        public System.Windows.Visibility SeeMore
        {
            get { return _seeMore; }
            set
            {
                _seeMore = value;
                NotifyPropertyChanged("SeeMore");
            }
        }

        

      


        public System.Windows.Visibility LoadingRecommendations
        {
            get { return _loadingRecommendations; }
            set
            {
                _loadingRecommendations = value;
                NotifyPropertyChanged("LoadingRecommendations");
            }
        }
        public System.Windows.Visibility PromptForDataSharing
        {
            get { return _promptForDataSharing; }
            set
            {
                _promptForDataSharing = value;
                NotifyPropertyChanged("PromptForDataSharing");
            }
        }

        public string InfoText
        {
            get { return _infoText; }
            set
            {
                _infoText = value;
                NotifyPropertyChanged("InfoText");
            }
        }

        public string PrefText
        {
            get { return _prefText; }
            set
            {
                _prefText = value;
                NotifyPropertyChanged("PrefText");
            }
        }


        #region ICommand Members

        #region ViewCartCommand
        /// <summary>
        /// Provides access to the ViewCartCommand.  Declares if
        /// the ViewCartExecute method has been subscribed
        /// to the ViewCartCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand ViewCartCommand
        {
            get
            {
                if (_viewCartCommand == null)
                {
                    // Built on the first read and reused afterwards, so every binding gets the
                    // same command instance; the other command getters below follow the same
                    // pattern.
                    _viewCartCommand = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(ViewCartExecute, CanViewCartExecute);
                }

                return _viewCartCommand;
            }
        }

        #endregion ViewCartCommand

        #region AddToCartCommand

        /// <summary>
        /// Provides access to the AddToCartCommand.  Declares if
        /// the AddToCartExecute method has been subscribed
        /// to the AddToCartCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand AddToCartCommand
        {
            get
            {
                if (_addToCartCommand == null)
                {
                    _addToCartCommand = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(AddToCartExecute, CanAddToCartExecute);
                }

                return _addToCartCommand;
            }
        }
        #endregion AddToCartCommand


        #region SearchPurchasingCenterCommand
        /// <summary>
        /// Provides access to the SearchPurchasingCenterCommand.  Declares if
        /// the SearchPurchasingCenterExecute method has been subscribed
        /// to the SearchPurchasingCenterCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand SearchPurchasingCenterCommand
        {
            get
            {
                if (_searchPurchasingCenterCommand == null)
                {
                    _searchPurchasingCenterCommand = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(SearchPurchasingCenterExecute, CanSearchPurchasingCenterExecute);
                }

                return _searchPurchasingCenterCommand;
            }
        }
        #endregion SearchPurchasingCenterCommand

        #region LearnMoreCommand
        /// <summary>
        /// Provides access to the LearnMoreCommand.  Declares if
        /// the LearnMoreExecute method has been subscribed
        /// to the LearnMoreCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand LearnMoreCommand
        {
            get
            {
                if (_learnMoreCommand == null)
                {
                    _learnMoreCommand = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(LearnMoreExecute, CanLearnMoreExecute);
                }

                return _learnMoreCommand;
            }
        }
        #endregion LearnMoreCommand

        #region TurnOffCommand
        /// <summary>
        /// Provides access to the TurnOffCommand.  Declares if
        /// the TurnOffExecute method has been subscribed
        /// to the TurnOffCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand TurnOffCommand
        {
            get
            {
                if (_turnOffCommand == null)
                {
                    _turnOffCommand = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(TurnOffExecute, CanTurnOffExecute);
                }

                return _turnOffCommand;
            }
        }
        #endregion TurnOffCommand

        #region UpdateRecommendationsCommand

        private System.Windows.Input.ICommand _updateRecommendations = null;
        /// <summary>
        /// Provides access to the UpdateRecommendationsCommand.  Declares if
        /// the UpdateRecommendations method has been subscribed
        /// to the UpdateRecommendationsCommand.Execute event.
        /// </summary>
        public System.Windows.Input.ICommand UpdateRecommendationsCommand
        {
            get
            {
                if (_updateRecommendations == null)
                {
                    _updateRecommendations = new Microsoft.Practices.Composite.Wpf.Commands.DelegateCommand<object>(UpdateRecommendations, CanUpdateRecommendations);
                }

                return _updateRecommendations;
            }
        }
        #endregion UpdateRecommendationsCommand
        #endregion ICommand Members

        #region Command execution methods
        private void SearchPurchasingCenterExecute(object param)
        {
            // Default target when data sharing is off: the purchasing center itself, with no
            // search term.
            System.String	strQBCommand = "qbw:QBPurchasingCenterSuperNav";
            
            if(this.IsDataSharing)
            { 
                // The term is encoded for the target page, then the whole URL is encoded again so
                // it travels as a single url= value inside the qbw: command. For "paper towels",
                // the term becomes "paper+towels" and the outer pass turns the plus into %2b.
                System.String	strEncodedSearchTerm = System.Web.HttpUtility.UrlEncode(this.SearchTerm);
                System.String	strURLToOpen = System.Web.HttpUtility.UrlEncode( "https://purchasingcenter.example/qbpc/product_list.html?page=0%26searchString=" + strEncodedSearchTerm);

                strQBCommand = "qbw:browser?showToolBar=y&HideURL=y&url=" + strURLToOpen;
            }
            
            RESTClientPelrotro.StartWorksExecuteQBCommand(strQBCommand);
            // Tracking is reported in both branches, after the command has been issued.
            Util.QBProxy.TrackFormObjEvent(Util.Constants.TrackingCodes.EasySaverSeeMore);
        }
        private bool CanSearchPurchasingCenterExecute(object param)
        {
            return true;
        }


        private bool CanViewCartExecute(object param)
        {
            bool retVal = false;
            // Runs each time the command's can-execute state is evaluated and makes client calls
            // every time. It returns true only when a cart ID exists and a cart URL can be
            // obtained.
            string cartId = _wsClient.GetCartID();

            if (!string.IsNullOrEmpty(cartId))
            {
                string relURLofCart = null;
                // The URL is fetched here only to learn whether one is available, and relURLofCart
                // is then discarded.
                retVal = _wsClient.GetViewCartUrl(ref relURLofCart);
            }


            return retVal;
        }

        private void ViewCartExecute(object param)
        {
            string url = null;
            if (_wsClient.GetViewCartUrl(ref url))
            {
                // The cart ID is appended directly after the URL with no separator; for example, a
                // URL ending in "cart/" and ID "42" give "cart/42".
                string qbCommand = string.Format("qbw:browser?showToolBar=y&HideURL=y&url={0}{1}", url, _wsClient.GetCartID());
                RESTClientPelrotro.StartWorksExecuteQBCommand(qbCommand);
            }
            // The view-cart event is tracked even when no URL was found.
            Util.QBProxy.TrackFormObjEvent(Util.Constants.TrackingCodes.EasySaverViewCart);
        }

        private bool CanAddToCartExecute(object param)
        {
            bool result = false;
            // A null list, or a list with no ticked product, gives false.
            if (this.MatchingProducts != null)
                foreach (MatchingProductViewModel pm in this.MatchingProducts)
                {
                    if (pm.AddToCart)
                    {
                        result = true;
                        break;
                    }
                }

            return result;
        }

        private void AddToCartExecute(object param)
        {
            // Cleared before the request. Only the callback below sets it back, so it stays false
            // until that callback runs.
            this.IsNotAddingToCart = false;
			System.Collections.Generic.List<RESTClientPelrotro.SelectedProduct>	productsList = new System.Collections.Generic.List<RESTClientPelrotro.SelectedProduct>();

            // Assumes MatchingProducts is not null; CanAddToCartExecute returns false in that
            // case.
            foreach (MatchingProductViewModel pm in this.MatchingProducts)
            {
                if (pm.AddToCart)
                {
                    RESTClientPelrotro.SelectedProduct prod = new RESTClientPelrotro.SelectedProduct();

                    prod.id				= pm.item_id;
                    // Each ticked product is sent with quantity "1" as a string. The sale price
                    // comes from the wrapped MatchingProduct, while the other fields come from the
                    // view model itself.
                    prod.quantity		= "1";
                    prod.productTitle	= pm.item_title;
					prod.unitListPrice	= pm.item_list_price;
					prod.unitSalesPrice = pm.MatchingProduct.item_sale_price;
                    productsList.Add(prod);
                }
            }

            // This is the delegate that is going to be used as call back handler
            RESTClientPelrotro.DelegateNotifyAddedToCart	AddedToCartNotifier =

                delegate(System.Boolean bSuccess)
                {
                    // Done with its execution
                    foreach (MatchingProductViewModel pm in this.MatchingProducts)
                    {
                        // Walks the list as it is when the callback runs. When the request went
                        // out, each still-ticked product is shown as in the cart and unticked.
                        if (bSuccess && pm.AddToCart)
                        {
                            pm.InCartVisible = System.Windows.Visibility.Visible;
                            pm.AddToCartVisible = System.Windows.Visibility.Collapsed;
                            pm.AddToCart = false;
                        }
                    }

                    // Reset whether or not the add succeeded; on failure, every tick and
                    // visibility is left unchanged.
                    this.IsNotAddingToCart = true;
                };

            // The products list and the callback go to the client together; the per-product flags
            // change only inside the callback.
            _wsClient.AddProductsToCart(productsList, AddedToCartNotifier);
        }
        private bool CanHideRecommendationsExecute(object param)
        {
            return true;
        }

        private void LearnMoreExecute(object param)
        {
            // Opens a help topic through a qbw: command, then reports the learn-more tracking
            // code.
            RESTClientPelrotro.StartWorksExecuteQBCommand("qbw:qbhelp?action=show&hapid=HAP_EASY_SAVER_OV&scope=topic&mode=default");
            Util.QBProxy.TrackFormObjEvent(Util.Constants.TrackingCodes.EasySaverLearnMore);
        }
        private bool CanLearnMoreExecute(object param)
        {
            return true;
        }

        private void TurnOffExecute(object param)
        {
            // Only opens the company preferences page; IsDataSharing is not changed here.
            RESTClientPelrotro.StartWorksExecuteQBCommand("qbw:preferences?tab=general&company=yes");
            Util.QBProxy.TrackFormObjEvent(Util.Constants.TrackingCodes.EasySaverTurnOff);
        }
        private bool CanTurnOffExecute(object param)
        {
            return true;
        }

        private void UpdateRecommendations(object param)
        {
			// Sends the raw item XML string, not SearchTerm, along with this view model instance
			// to the client.
			_wsClient.UpdateRecommendedProducts(_recommendedProductsModel.ItemStr, this);
        }
        private bool CanUpdateRecommendations(object param)
        {
            return true;
        }

        #endregion Command execution methods

        #region Helper methods
        protected void NotifyPropertyChanged(string propertyName)
        {
            // Nothing is raised when no handler is attached. The name must match a property name
            // exactly for bindings to refresh.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    } // RecommendedProductsViewModel

} // EasySaver.ViewModel
