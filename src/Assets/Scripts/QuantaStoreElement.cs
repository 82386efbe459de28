/*
 * Sets up one quanta pack entry in the store: icon, amount, localized title and price, and a
 * discount label that compares its price per quanta with the first pack's. Clicking starts a
 * purchase of the stored product id. Success grants the stored quanta amount, refreshes the
 * resource HUD and closes the store, while failure or an IAPException only closes the store.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using I2.Loc;

public class QuantaStoreElement : MonoBehaviour
{
    const string term = "Quanta store/Quanta pack {0}/Title";

    public Image m_image;
    public Text m_amountText;
    public Text m_titleText;
    public Text m_priceText;
    public Text m_discountText;

    private int m_quantaAmount;
	private string m_storeId;
	
	public void Awake ()
	{
	}

	public void create (int ordinal, int amount, string storeId, int firstAmount, Product firstProduct)
	{
		Product item = IAPController.instance.GetProductByID(storeId);

		this.m_image.sprite = GameData.instance.getSprite("Quanta pack "+ordinal,-1, eSpriteSize.Big);
		this.m_amountText.text = amount.ToString ();

		this.m_titleText.text = LocalizationManager.GetTermTranslation(string.Format(QuantaStoreElement.term,ordinal));

		this.m_priceText.text = item.metadata.localizedPriceString;

        // The discount shows only when a first-pack product was passed in, it differs from this
        // one, and both prices are non-zero, which keeps the divisions below away from zero.
        bool discountShown = 
            firstProduct != null && 
            firstProduct != item && 
            firstProduct.metadata.localizedPrice != 0 && 
            item.metadata.localizedPrice != 0;
        
        this.m_discountText.gameObject.SetActive(discountShown);
        if (discountShown)
        {
            float firstRatio = (float)firstProduct.metadata.localizedPrice / firstAmount;
            float ratio = (float)item.metadata.localizedPrice / amount;
            // Example: a first pack of 100 quanta for 1.00 costs 0.01 each and this pack of 500
            // for 4.00 costs 0.008 each, so the ratio is 1.25 and the label gets 25.
            float discountRatio = firstRatio/ratio;
            int discountPrecents = Mathf.RoundToInt((discountRatio - 1f)*100);

            CWUtil.localizeTranslationFormat(this.m_discountText,discountPrecents);
        }

        // Kept for onClick and onIapSuccess.
        this.m_quantaAmount = amount;
        this.m_storeId = storeId;
	}

	public void onClick ()
	{
        try
        {
            IAPController.instance.BuyProductID(m_storeId,onIapSuccess,onIapFailure);
        }
        catch (IAPException)
        {
            onIapFailure();
        }
	}

	public void onIapFailure () 
	{
		GUIController.instance.hideScreen(ScreenType.quantaStore);
	} 

	public void onIapSuccess () 
	{
        Player.instance.AddResource(new TransactionParams { quantaAmount = this.m_quantaAmount });

        if (Player.instance.m_debugEconomyActions)
        {
            Debug.LogFormat("Received {0} quanta from quanta store element", this.m_quantaAmount);
        }

        ResourceHUDScreenController.instance.setRefresh(false);
		GUIController.instance.hideScreen(ScreenType.quantaStore);
	}
}
