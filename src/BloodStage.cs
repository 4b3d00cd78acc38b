/*
 * Data for one numbered stage of a weapon. It holds names, visual scale, slash damage and
 * per-level growth, bleed, life steal, burst values, flags and the crafting station with its
 * requirements. Internal fields link the stage to its status effect, a game object and shared item
 * data.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Runeforged
{
    internal class BloodStage
    {
        public int Number;
        public string NameEN;
        public string NamePT;
        public string Visual;
        public float Scale;
        public bool Pendant;
        public float Slash;
        public float SlashPerLevel;
        public float Spirit;
        public string StatsFrom;
        public float BleedPerStack;
        public float LifeSteal;
        public float BurstSlash;
        public float BurstSlashPerLevel;
        public bool Execution;
        public bool ShadowCut;
        public string Station;
        public int StationLevel;
        public Req[] Requirements;
        internal SE_Sangramento Bleed;
        internal GameObject Burst;
        internal ItemDrop.ItemData.SharedData Shared;
        /// <summary>
        /// Number 3 gives the id "Bloodheart3".
        /// </summary>
        public string Id { get { return "Bloodheart" + Number; } }
    }
}
