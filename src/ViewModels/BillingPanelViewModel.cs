using System.Collections.Generic;
using System.Threading.Tasks;
using Cyvanix.Client.Win.Communication;
using Cyvanix.Client.Win.Communication.Responses;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// The account's billing details and products, shown inside the My Account panel.
	/// </summary>
	public class BillingPanelViewModel : BasePanelViewModel
	{
		private LoadClientDetailsResponse.Data _clientDetails;
		private List<LoadProductsResponse.DataItem> _products;

		/// <summary>
		/// Both are loaded off the UI thread, so the constructor returns first and they stay null
		/// until their call succeeds.
		/// </summary>
		public BillingPanelViewModel()
		{
			PanelName = "BillingPanel";

			Task.Factory.StartNew(() => Helper.TryCatchLog(() =>
			{
				var detailsResponse = ApiClient.Instance.LoadClientDetails();
				if (detailsResponse.Succeed)
					ClientDetails = detailsResponse.data;
				else
					Logger.Log("Could not load the client details: {0}", detailsResponse.message);

				var productsResponse = ApiClient.Instance.LoadProducts();
				if (productsResponse.Succeed)
					Products = productsResponse.data;
				else
					Logger.Log("Could not load the products: {0}", productsResponse.message);
			}));
		}

		public LoadClientDetailsResponse.Data ClientDetails
		{
			get { return _clientDetails; }
			set
			{
				_clientDetails = value;
				OnPropertyChanged(() => ClientDetails);
			}
		}

		public List<LoadProductsResponse.DataItem> Products
		{
			get { return _products; }
			set
			{
				_products = value;
				OnPropertyChanged(() => Products);
			}
		}
	}
}
