/*
 * Names three poker actions; CheckCall covers both checking and calling.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrareVia
{
	internal enum PokerAct { Fold, CheckCall, Raise }
}
