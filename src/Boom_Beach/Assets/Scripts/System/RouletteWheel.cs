/*
 * Picks one list item at random, with each item's chance proportional to its rouletteWeight; an
 * empty list returns null.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public static class RouletteWheel
{
    public interface IRouletteWheel
    {
        int rouletteWeight
        {
            get;
            set;
        }
    }

    public static IRouletteWheel Spin<T>(List<T> theList) where T : IRouletteWheel
    {
        int weightTotal = theList.Sum(x => { return x.rouletteWeight; });

        // Unity's integer Range excludes its max, so draws run from 0 to the total. With weights 2
        // and 3, draws 0 to 2 pick the first item and 3 to 5 the second.
        int random = Random.Range(0, weightTotal + 1);

        foreach (var thing in theList)
        {
            random -= thing.rouletteWeight;
            if (random <= 0)
            {
                return thing;
            }
        }

        return null;
    }
}
