/*
 * Names the five phases of the pet cat's behaviour, from Idle through HandingBack.
 */
using UnityEngine;

public enum PetCatPhase
{
    Idle,
    Walking,
    Settling,
    Petting,
    HandingBack
}
