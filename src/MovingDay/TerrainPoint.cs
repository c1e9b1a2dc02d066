/*
 * Plain data holder for one terrain sample: relX/relZ, levelDelta and smoothDelta, paintMask,
 * modification flags and oldBaseHeight.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MovingDay
{
    public class TerrainPoint
    {
        public float relX;
        public float relZ;
        public float levelDelta;
        public float smoothDelta;
        public Color paintMask;
        public bool modifiedHeight;
        public bool modifiedPaint;

        public float oldBaseHeight;
    }
}
