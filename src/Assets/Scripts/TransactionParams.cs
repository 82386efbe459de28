/// <summary>
/// Carries one resource change through PlayerProfileData.AddResources. The caller fills the four
/// amount fields, positive to give and negative to take, and that method writes back the o-prefixed
/// Added and Remained outputs for each resource. setAmountByType and the two getters map an
/// eResourceType to the matching field; any other type is ignored on set and reads as 0.
/// </summary>
public class TransactionParams {
	public int iridiumAmount;
    public int carbonAmount;
    public int uraniumAmount;
    public int quantaAmount;

    public int oIridiumAdded;
    public int oCarbonAdded;
    public int oUraniumAdded;
    public int oQuantaAdded;

    /// <summary>
    /// Overflow that did not fit into storage; quanta always gets 0 here.
    /// </summary>
    public int oIridiumRemained;
    public int oCarbonRemained;
    public int oUraniumRemained;
    public int oQuantaRemained;

    /// <summary>
    /// When false, a full storage raises no message or sound.
    /// </summary>
    public bool showOverflowNotification = true;

    public void setAmountByType(eResourceType resType, int val){
    	switch(resType){
    		case eResourceType.Iridium:
    			this.iridiumAmount = val;
    			break; 
    		case eResourceType.Carbon:
    			this.carbonAmount = val;	
    			break;
    		case eResourceType.Uranium:
    			this.uraniumAmount = val;
    			break;
    		case eResourceType.Quanta:
    			this.quantaAmount = val;    							
    			break; 
    	}
    }

    public int getAddedByType(eResourceType resType){
        switch(resType){
            case eResourceType.Iridium:
                return this.oIridiumAdded;
            case eResourceType.Carbon:
                return this.oCarbonAdded ;  
            case eResourceType.Uranium:
                return this.oUraniumAdded;
            case eResourceType.Quanta:
                return this.oQuantaAdded;                               
            default:
                return 0;
        }
    }

    public int getRemainedByType(eResourceType resType){
        switch(resType){
            case eResourceType.Iridium:
                return this.oIridiumRemained;
            case eResourceType.Carbon:
                return this.oCarbonRemained ;  
            case eResourceType.Uranium:
                return this.oUraniumRemained;
            case eResourceType.Quanta:
                return this.oQuantaRemained;                                
            default:
                return 0;
        }
    }

}
