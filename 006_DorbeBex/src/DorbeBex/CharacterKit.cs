/*
 * Holds the shared character prefabs, hair, animator controller and avatars, loaded from Resources
 * on first request.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>Shared character factory data, loaded once from Resources.</summary>
    public class CharacterKit : ScriptableObject
    {
        public GameObject MalePeasant, FemalePeasant, MaleRanger, FemaleRanger;
        public GameObject MaleHead, FemaleHead;
        public GameObject[] Hair;
        public RuntimeAnimatorController Controller;
        public Avatar MaleAvatar, FemaleAvatar;

        static CharacterKit s_Kit;

        public static CharacterKit Get()
        {
            // Unity's null check means a missing or destroyed asset triggers a fresh load on the
            // next call.
            if (!s_Kit) s_Kit = Resources.Load<CharacterKit>("Characters/CharacterKit");
            return s_Kit;
        }
    }
}
