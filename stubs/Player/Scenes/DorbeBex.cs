// The DorbeBex scene: Courtyard plus what the pawnshop game finds in it. The CasaDirector (it builds the shop, HUD, menu
// and night watch itself), an EventSystem for the menus' buttons, the house's door Interactable (named *_door, which
// ShopSet shuts off) and its entrance door leaves (Geo_EntranceDoor_*: the street pair that swings as callers pass, the
// inner pair that ShopSet swings open), the SetDressing root whose pieces inside the shop room are hidden, the
// zaguán end wall that Street hides and tiles along the facade with the balcony, window and wall lamp it copies onto
// it, the QualavoProps with the atrium's side table, candles, box and letter that HouseDressing carries into the shop,
// and the FirefliesToMark Interactable that NightWatch plays when every curse is sealed. No art: the props are blank
// placeholders and the game's fallbacks run.
using System.Collections.Generic;
using DorbeBex;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class Scenes
    {
        public static void DorbeBex()
        {
            Courtyard();

            new GameObject("EventSystem").AddComponent<EventSystem>();

            // The entrance: the door's own Interactable (in its zone, E swings it), its animated frame with the street
            // leaves at the pavement and the inner leaves at the shop's front wall.
            var door = new GameObject("EntranceDoor");
            door.AddComponent<Animator>();
            var zone = Box("entrance_door_zone", new Vector3(0f, 1f, -8.6f), new Vector3(2f, 2f, 2f), door.transform);
            zone.GetComponent<BoxCollider>().isTrigger = true;
            var doorInteractable = door.AddComponent<Interactable>();
            Set(doorInteractable, "m_PlayOn", InteractablePlayOn.Interact);
            Set(doorInteractable, "m_Zone", zone.AddComponent<TriggerVolume>());
            Leaf(door.transform, "Geo_EntranceDoor_Left", new Vector3(-0.55f, 0f, -9.85f));
            Leaf(door.transform, "Geo_EntranceDoor_Right", new Vector3(0.55f, 0f, -9.85f));
            Leaf(door.transform, "Geo_EntranceDoor_InnerLeft", new Vector3(-0.5f, 0f, -5.3f));
            Leaf(door.transform, "Geo_EntranceDoor_InnerRight", new Vector3(0.5f, 0f, -5.3f));

            // The house's dressing: a chest that would stand where the shop's counter goes, and a lantern high on the wall.
            var dressing = new GameObject("SetDressing");
            Piece(dressing.transform, "Chest", new Vector3(1f, 0.4f, -4f));
            Piece(dressing.transform, "WallLantern", new Vector3(-3f, 3.2f, -4f));

            // The zaguán end wall at the facade line: one 2.5 m by 3.7 m tile, the size Street steps its copies by.
            var endWall = new GameObject("WallSegment_Subdivision (16)");
            endWall.transform.SetParent(dressing.transform, false);
            endWall.transform.SetPositionAndRotation(new Vector3(1.25f, 1.85f, Street.FacadeZ), Quaternion.identity);
            endWall.transform.localScale = new Vector3(2.5f, 3.7f, 0.2f);
            endWall.AddComponent<MeshFilter>().sharedMesh = MeshKit.Cube;
            endWall.AddComponent<MeshRenderer>();

            // The facade's fittings that Street copies in front of the tiled wall, blank: a balcony, a window and a
            // wall lamp.
            foreach (string fitting in new[] { "BalconyModule_001", "ApartmentWindow (4)", "WallLamp_001" })
            {
                var piece = new GameObject(fitting);
                piece.transform.SetParent(dressing.transform, false);
                piece.transform.position = endWall.transform.position;
            }

            // The atrium's props, blank: the table has no renderer, so HouseDressing stands the others at its default
            // height.
            var props = new GameObject("QualavoProps").AddComponent<QualavoProps>();
            props.SideTable = new GameObject("SideTable");
            props.Candles = new GameObject("Candles");
            props.Box = new GameObject("Box");
            props.Letter = new GameObject("Letter");

            // The fireflies that carry the mark into the sky, set to rise as the player walks under them; playing it
            // shows the swarm.
            var fireflies = Box("FirefliesToMark", new Vector3(0f, 1.5f, 3.5f), new Vector3(3f, 3f, 2f));
            fireflies.GetComponent<BoxCollider>().isTrigger = true;
            var swarm = new GameObject("Swarm");
            swarm.transform.SetParent(fireflies.transform, false);
            swarm.AddComponent<ParticleSystem>();
            swarm.SetActive(false);
            var show = Set(Set(new SetActiveStep(), "m_Targets", new Object[] { swarm }), "m_Mode", SetActiveMode.On);
            var firefliesInteractable = fireflies.AddComponent<Interactable>();
            Set(firefliesInteractable, "m_PlayOn", InteractablePlayOn.EnterZone);
            Set(firefliesInteractable, "m_Zone", fireflies.AddComponent<TriggerVolume>());
            Set(firefliesInteractable, "m_Groups", new List<StepGroup> { new StepGroup(show) });

            new GameObject("CasaDirector").AddComponent<CasaDirector>();
        }

        static void Leaf(Transform door, string name, Vector3 position)
        {
            var leaf = new GameObject(name);
            leaf.transform.SetParent(door, false);
            leaf.transform.position = position;
        }

        static void Piece(Transform dressing, string name, Vector3 position)
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(dressing, false);
            piece.transform.position = position;
            piece.AddComponent<MeshFilter>().sharedMesh = MeshKit.Cube;
            piece.AddComponent<MeshRenderer>();
            piece.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
        }
    }
}
