// Stand-in for the Native Cursor Support plug-in: records each object handed to it for the hand cursor.
using System.Collections.Generic;
using UnityEngine;

namespace GarvoTix
{
    public static class NativeCursorApi
    {
        public static readonly List<GameObject> Hands = new List<GameObject>();

        public static void SetHand(GameObject go) => Hands.Add(go);
    }
}
