/*
 * Groups shared enums: an Auto/On/Off switch, six cave room kinds and twenty perk stats.
 */
namespace BrareVia
{
	internal enum AutoMode
	{
			Auto,
			On,
			Off
	}

	#region Cave

	internal enum CaveRoomType
	{
			Entrance,
			Tunnel,
			SmallRoom,
			MediumRoom,
			LargeRoom,
			AbyssBoss
	}

	#endregion

	/// <summary>
	/// Members take implicit values from Melee 0 to Blunt 19, so reordering them changes their
	/// numbers.
	/// </summary>
	internal enum PerkStat
	{
			Melee,
			Pierce,
			Fire,
			Frost,
			Lightning,
			Poison,
			Spirit,
			Health,
			Stamina,
			Eitr,
			EitrRegen,
			HealthRegen,
			StaminaRegen,
			RunSpeed,
			Carry,
			Reduction,
			Block,
			Armor,
			Slash,
			Blunt
	}
}
