/*
 * Drives the resource counters on the HUD. Awake finds the iridium, uranium, carbon and quanta
 * widgets by child name and publishes the controller through the static instance. setRefresh
 * raises a flag that Update turns into refreshHUD calls. refreshHUD either snaps the shown amounts
 * and bar maxima to the Player's values or eases them one step per frame, raising the flag again
 * until every rounded value matches, so one setRefresh call animates to the end. Each
 * ResourceCircle spins at a speed taken from the remaining gap.
 */
using UnityEngine;
using UnityEngine.UI;

using DarkTonic.MasterAudio;
/// <summary>
/// Spinning icon beside a counter: m_currentSpeed is the degrees turned about the z axis each
/// frame, and Update turns only while it is above zero.
/// </summary>
public class ResourceCircle : MonoBehaviour
{
	public float m_maxRotationSpeed = 10.0f;
	[Tooltip( "HUD circles do not use this method" )]
	public float m_speedDecay = 2.0f;
	private float m_currentSpeed = 0.0f;
	public float m_givenCurrentSpeedMultiplier = 0.1f;
	
	void Update()
	{
		//rotate
		if( m_currentSpeed > 0.0f )
		{
			transform.Rotate( Vector3.forward, m_currentSpeed );
			
			// Speed falls by m_speedDecay per second (the default 2 takes 10 to zero in about 5
			// s), while each frame still turns by the full current speed.
			m_currentSpeed -= m_speedDecay* Time.deltaTime;
		}
	}
	
	public void startRotating( int? value = null )
	{
		// Null (no amount given) or a positive change starts the spin at full speed; zero or a
		// decrease leaves the current speed as it is.
		if( value == null || value > 0 )
		{
			//resource has increased so do animation
			m_currentSpeed = m_maxRotationSpeed;
		}
	}

	// Used on the HUD instead of startRotating.
	// Smoothly lerps based on the currentSpeed, which should be the difference between the current value and
	// what the value is going to be as displayed on the HUD.
	public void rotate(float currentSpeed)
	{
		// A negative gap clamps to 0, so a falling amount stops the spin. With the default 0.1, a
		// gap of 50 gives 5 and a gap of 200 gives 20, clamped to 10.
		m_currentSpeed = Mathf.Clamp(currentSpeed * m_givenCurrentSpeedMultiplier, 0, m_maxRotationSpeed);
	}
}

public class ResourceHUDScreenController : CWScreen
{
	/// <summary>
	/// Set in Awake; the rank-up screen reaches the HUD through it and null-checks it first.
	/// </summary>
	public static ResourceHUDScreenController 	instance		= null;
	
	/// <summary>
	/// Scales both the easing step and the circle speeds; with 2 and a 0.016 s frame, amounts close
	/// 3.2% of the remaining gap per frame and bar maxima 12.8%.
	/// </summary>
	public 		float 			_lerpFactor						= 2.0f;
	
	private 	float 			_iridiumCurrentAmount			= 0.0f;
	/// <summary>
	/// Overwritten by the instant refresh that Start requests, before anything is drawn from it.
	/// </summary>
	private		float 			_iridiumCurrentMaxAmount		= 100000000.0f;
	private		Slider 			_iridiumSlider 					= null;
	private		Text		 	_iridiumText 					= null;
	private		ResourceCircle 	_iridiumCircle					= null;
	private 	float 			_iridiumCircleSpeed				= 0.0f;
	
	private float 				_uraniumCurrentAmount 			= 0.0f;
	private	float 				_uraniumCurrentMaxAmount 		= 100000000.0f;
	private Slider 				_uraniumSlider 					= null;
	private Text 				_uraniumText 					= null;
	private ResourceCircle 		_carbonCircle					= null;
	private float 				_carbonCircleSpeed				= 0.0f;
	
	private float 				_carbonCurrentAmount 			= 0.0f;
	private float 				_carbonCurrentMaxAmount 		= 100000000.0f;
	private Slider 				_carbonSlider 					= null;
	private Text 				_carbonText 					= null;
	private ResourceCircle		_uraniumCircle 					= null;
	private float 				_uraniumCircleSpeed 			= 0.0f;
	
	private	float 				_quantaCurrentAmount 			= 0.0f;
	private Text				_quantaText 					= null;
	private ResourceCircle		_quantaCircle					= null;
	private float 				_quantaCircleSpeed 				= 0.0f;
	
	/// <summary>
	/// _refresh makes Update run refreshHUD; _instant chooses snapping over easing for the next run
	/// and is cleared once used.
	/// </summary>
	private	bool				_refresh						= false;
	private	bool				_instant						= false;
	
	void Awake()
	{
		instance = this;
		// The true argument includes inactive children. Names must match exactly, and if several
		// children share a name the last one found wins.
		Transform[] trans = GetComponentsInChildren<Transform>(true);
		for( int i = 0; i< trans.Length; ++i)
		{
			if( trans[ i ].name == "Iridium Bar" )
			{
				_iridiumText = trans[ i ].GetComponentInChildren<Text>();
				_iridiumSlider = trans[ i ].GetComponentInChildren<Slider>();
				if (_iridiumSlider)
				{
					_iridiumSlider.minValue = 0;
				}
				_iridiumCircle = trans[ i ].GetComponentInChildren<ResourceCircle>();
			}
			if( trans[ i ].name == "Uranium Bar" )
			{
				_uraniumText = trans[ i ].GetComponentInChildren<Text>();
				_uraniumSlider = trans[ i ].GetComponentInChildren<Slider>();
				if (_uraniumSlider)
				{
					_uraniumSlider.minValue = 0;
				}
				_uraniumCircle = trans[ i ].GetComponentInChildren<ResourceCircle>();
			}
			if( trans[ i ].name == "Carbon Bar" )
			{
				_carbonText = trans[ i ].GetComponentInChildren<Text>();
				_carbonSlider = trans[ i ].GetComponentInChildren<Slider>();
				if (_carbonSlider)
				{
					_carbonSlider.minValue = 0;
				}
				_carbonCircle = trans[ i ].GetComponentInChildren<ResourceCircle>();
			}
			if( trans[ i ].name == "Quanta Amount" )
			{
				_quantaText = trans[ i ].GetComponentInChildren<Text>();
				_quantaCircle = trans[ i ].GetComponentInChildren<ResourceCircle>();
			}
		}
	}
	//==========================================================
	void Start()
	{		
		// Instant, so the first frame shows the real amounts instead of easing up from zero.
		setRefresh(true);
	}
	//==========================================================
	void Update()
	{
		if( _refresh == true )
		{
			refreshHUD();
		}
	}
	//==========================================================
	public void setRefresh(bool instant)
	{
		// A later call before the next Update overwrites _instant, so a pending instant request
		// can turn into an animated one.
		_refresh = true;
		_instant = instant;

		// Each bar's parent object is shown only while the Player's max storage for that resource
		// is above zero.
		if (_carbonSlider && _carbonSlider.transform.parent)
		{
			_carbonSlider.transform.parent.gameObject.SetActive(PrefabSingleton<Player>.instance.m_carbonMaxStorage > 0);
		}
		if (_iridiumSlider && _iridiumSlider.transform.parent)
		{
			_iridiumSlider.transform.parent.gameObject.SetActive(PrefabSingleton<Player>.instance.m_iridiumMaxStorage > 0);
		}
		if (_uraniumSlider && _uraniumSlider.transform.parent)
		{
			_uraniumSlider.transform.parent.gameObject.SetActive(PrefabSingleton<Player>.instance.m_uraniumMaxStorage > 0);
		}

		if (Singleton<EconomyController>.instance.OnEconomyChanged != null)
			Singleton<EconomyController>.instance.OnEconomyChanged.Invoke();
	}
	//==========================================================
	private void refreshHUD()
	{
		// Cleared first; the easing branch sets it again while any display still differs, so
		// Update keeps calling until all values match.
		_refresh = false;

		Player player = PrefabSingleton<Player>.instance;
		PlayerProfileData playerProfile = player.m_playerProfile;
		
		if(_instant == true)
		{
			_iridiumCurrentAmount 	= (float) playerProfile.iridium;
			_uraniumCurrentAmount 	= (float) playerProfile.uranium;
			_carbonCurrentAmount 	= (float) playerProfile.carbon;
			_quantaCurrentAmount 	= (float) playerProfile.quanta;
			_iridiumCurrentMaxAmount= (float) player.m_iridiumMaxStorage;
			_uraniumCurrentMaxAmount= (float) player.m_uraniumMaxStorage;
			_carbonCurrentMaxAmount = (float) player.m_carbonMaxStorage;
			
			_instant = false;
		}
		else
		{
			// Compares values from before this frame's step, so one extra pass runs after the last
			// match. Each step closes a fixed share of the gap, so every display soon comes within
			// 0.5 and rounds to its target.
			if( Mathf.RoundToInt( _iridiumCurrentAmount ) != playerProfile.iridium ||	
				Mathf.RoundToInt( _uraniumCurrentAmount ) != playerProfile.uranium || 
				Mathf.RoundToInt( _carbonCurrentAmount ) != playerProfile.carbon || 
				Mathf.RoundToInt( _quantaCurrentAmount ) != playerProfile.quanta || 
				Mathf.RoundToInt( _iridiumCurrentMaxAmount ) != player.m_iridiumMaxStorage ||
				Mathf.RoundToInt( _uraniumCurrentMaxAmount ) != player.m_uraniumMaxStorage ||
				Mathf.RoundToInt( _carbonCurrentMaxAmount ) != player.m_carbonMaxStorage )
			{
				_refresh = true;
			}
			
			// Circle speed uses the gap before this step: gaining 100 quanta with _lerpFactor 2
			// gives 200, which ResourceCircle.rotate scales by 0.1 and clamps to 10.
			_iridiumCircleSpeed 	= ( playerProfile.iridium - _iridiumCurrentAmount ) * _lerpFactor;
			_carbonCircleSpeed 		= ( playerProfile.carbon - _carbonCurrentAmount ) * _lerpFactor;
			_uraniumCircleSpeed 	= ( playerProfile.uranium - _uraniumCurrentAmount ) * _lerpFactor;
			_quantaCircleSpeed 		= ( playerProfile.quanta - _quantaCurrentAmount ) * _lerpFactor;
			
			_iridiumCurrentAmount 	= Mathf.Lerp( _iridiumCurrentAmount, playerProfile.iridium, _lerpFactor * GameController.deltaTime );
			_uraniumCurrentAmount 	= Mathf.Lerp( _uraniumCurrentAmount, playerProfile.uranium, _lerpFactor * GameController.deltaTime );
			_carbonCurrentAmount 	= Mathf.Lerp( _carbonCurrentAmount, playerProfile.carbon, _lerpFactor * GameController.deltaTime );
			_quantaCurrentAmount 	= Mathf.Lerp( _quantaCurrentAmount, playerProfile.quanta, _lerpFactor * GameController.deltaTime );
			_iridiumCurrentMaxAmount= Mathf.Lerp( _iridiumCurrentMaxAmount, player.m_iridiumMaxStorage, _lerpFactor * GameController.deltaTime * 4.0f );
			_uraniumCurrentMaxAmount= Mathf.Lerp( _uraniumCurrentMaxAmount, player.m_uraniumMaxStorage, _lerpFactor * GameController.deltaTime * 4.0f );
			_carbonCurrentMaxAmount = Mathf.Lerp( _carbonCurrentMaxAmount, player.m_carbonMaxStorage, _lerpFactor * GameController.deltaTime * 4.0f );
			
		}
		
		if( _iridiumText )
		{
			_iridiumText.text = Mathf.RoundToInt( _iridiumCurrentAmount ).ToString();
		}
		if( _iridiumSlider )
		{
			// maxValue is set first so the slider clamps value against the new maximum.
			_iridiumSlider.maxValue = _iridiumCurrentMaxAmount;
			_iridiumSlider.value = _iridiumCurrentAmount;
		}
		if( _iridiumCircle )
		{
			_iridiumCircle.rotate(_iridiumCircleSpeed);
		}
		
		if( _uraniumText )
		{
			_uraniumText.text = Mathf.RoundToInt( _uraniumCurrentAmount ).ToString();
		}
		if( _uraniumSlider )
		{
			_uraniumSlider.maxValue = _uraniumCurrentMaxAmount;
			_uraniumSlider.value = _uraniumCurrentAmount;
		}
		if( _uraniumCircle )
		{
			_uraniumCircle.rotate(_uraniumCircleSpeed);
		}
		
		if( _carbonText )
		{
			_carbonText.text = Mathf.RoundToInt( _carbonCurrentAmount ).ToString();
		}
		if( _carbonSlider )
		{
			_carbonSlider.maxValue = _carbonCurrentMaxAmount;
			_carbonSlider.value = _carbonCurrentAmount;
		}
		if( _carbonCircle )
		{
			_carbonCircle.rotate(_carbonCircleSpeed);
		}
		
		if( _quantaText )
		{
			_quantaText.text = Mathf.RoundToInt( _quantaCurrentAmount ).ToString();
		}
		if( _quantaCircle )
		{
			_quantaCircle.rotate(_quantaCircleSpeed);
		}
	}
	//==========================================================
	public void printDebugValue( string valueStr )
	{
		_uraniumText.text = valueStr;
	}
	//==========================================================
	public void addCheatResource( int type )
	{
		TransactionParams transactionParams = new TransactionParams();
		// 0 adds iridium, 1 carbon, 2 uranium, each half the Player's max storage for it (max 1000
		// gives 500); any other number sends an empty transaction and still refreshes.
		switch( type )
		{
		case 0:
			transactionParams.iridiumAmount = Mathf.RoundToInt( PrefabSingleton<Player>.instance.m_iridiumMaxStorage * 0.5f );
			break;
		case 1:
			transactionParams.carbonAmount = Mathf.RoundToInt( PrefabSingleton<Player>.instance.m_carbonMaxStorage * 0.5f );
			break;
		case 2:
			transactionParams.uraniumAmount = Mathf.RoundToInt( PrefabSingleton<Player>.instance.m_uraniumMaxStorage * 0.5f );
			break;
		}
		PrefabSingleton<Player>.instance.AddResource( transactionParams );
		// Animated, so the added amount counts up on the HUD.
		setRefresh(false);
	}
	//==========================================================
	public void openQuantaStoreOnDemand()
	{
		QuantaStoreScreen.setScreenNameToReShow(null);
		GUIController.instance.showScreen( ScreenType.quantaStore );
	}
}
