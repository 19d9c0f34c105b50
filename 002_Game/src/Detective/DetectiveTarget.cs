/*
 * Base for interactables: the game asks each for its prompt and calls Interact. Available is true
 * unless a subclass overrides it.
 */
using UnityEngine;

namespace Game.Detective
{
    // Anything that can be interacted with.
    public abstract class DetectiveTarget : MonoBehaviour
    {
        public abstract string Prompt(DetectiveGame game);
        public abstract void Interact(DetectiveGame game);

        public virtual bool Available(DetectiveGame game) => true;
    }
}
