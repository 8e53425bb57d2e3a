/*
 * Finds a gift by object name, skipping empty slots and returning null when none matches.
 */
using System;
using UnityEngine;

[System.Serializable]
public class UPGiftList : MonoBehaviour
{
    public UPGiftInfo[] gifts;

    public virtual UPGiftInfo FindGift(string name)
    {
        for (int g = 0; g < gifts.Length; g++)
            if (gifts[g] != null && gifts[g].name == name)
                return gifts[g];

        return null;
    }
}
