/*
 * Defines a powerup type that carries only a texture name, plus a template that produces it.
 * InitItem adds nothing beyond the base setup, and ClearReferences does nothing.
 */
using System;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public class GoaliePowerup : Powerup
    {
        public const string TextureName = "Props/GoalieGlove";
    }

    public class GoaliePowerupTemplate : PowerupTemplate
    {
        public override Type GetItemType()
        {
            return typeof(GoaliePowerup);
        }
	    protected override void InitItem(InventoryItem item)
        {
            base.InitItem(item);
        }

        public override void ClearReferences()
        {
        }
    }
}
