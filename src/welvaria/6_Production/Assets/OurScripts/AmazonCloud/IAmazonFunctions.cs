using System;

// A table class saved to and loaded from the Amazon cloud: hooks around the save and the load.
public interface IAmazonFunctions : ICloneable
{
    void PreSave();
    void PostLoad();
}
