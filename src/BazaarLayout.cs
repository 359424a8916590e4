/*
 * Maps a shop terminal to one of five fixed slots by comparing its local pose under a parent named
 * LunarShop with the paired position and rotation tables.
 */
using UnityEngine;

namespace DalsaNia {
    internal static class BazaarLayout {
        internal static readonly Vector3[] Positions = {new Vector3(4.398342f, -6.118f, .959436f), new Vector3(.865416f, -6.117998f, .413354f), new Vector3(-1.130224f, -6.117998f, -2.028714f), new Vector3(-.873811f, -6.117998f, -4.964099f), new Vector3(1.362406f, -6.117998f, -7.57685f)};
        internal static readonly Quaternion[] Rotations = {new Quaternion(0,-.2051369f,0,.97873336f), new Quaternion(0,-.39634863f,0,.9181001f), new Quaternion(0,-.5726467f,0,.8198023f), new Quaternion(0,-.85562456f,0,.5175969f), new Quaternion(0,-.98170954f,0,.19038475f)};
        /// <summary>
        /// Gives -1 without that parent or without any match; a match needs squared distance below
        /// 0.01 and an angle below 2 degrees, and a second match throws.
        /// </summary>
        internal static int Slot(Transform terminal){ if(!terminal.parent||terminal.parent.name!="LunarShop")return -1; int slot=-1; for(var i=0;i<Positions.Length;i++)if(Vector3.SqrMagnitude(terminal.localPosition-Positions[i])<.01f&&Quaternion.Angle(terminal.localRotation,Rotations[i])<2f){if(slot>=0)throw new System.InvalidOperationException("Ambiguous Bazaar slot identity.");slot=i;} return slot;}
    }
}
