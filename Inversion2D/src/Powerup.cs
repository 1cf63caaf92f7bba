/*
 * Inventory items and their templates. A template creates an item by reflection from the type
 * GetItemType returns, then copies its own settings into the new item through InitItem.
 * PowerupTemplate passes auto-activation, remove-on-deactivate and duration to a Powerup. A
 * Powerup being added to a fighter first removes every powerup of its own runtime type from the
 * inventory, then adds itself and may activate at once. A positive duration counts down in Update
 * until the powerup deactivates.
 */
using System;
using Inversion2D.Physics;
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public abstract class InventoryItemTemplate : GameAsset
    {
        public abstract Type GetItemType();

        public InventoryItem CreateItem()
        {
            Type itemType = GetItemType();
            // Activator needs a public parameterless constructor on the item type, and the type
            // must derive from InventoryItem or the cast throws.
            InventoryItem item = (InventoryItem)Activator.CreateInstance(itemType);

            InitItem(item);

            return item;
        }

        protected abstract void InitItem(InventoryItem item);

        public virtual bool CanAddTo(Fighter owner)
        {
            return true;
        }
    }

    /// <summary>
    /// A template that's used by content tools to create PowerupTemplates.
    /// Provides properties that can be modified in the tool, and methods to create templates
    /// and apply the tool's properties to them.
    /// </summary>
    public abstract class PowerupTemplate : InventoryItemTemplate
    {
        [DiskSerializable]
        public bool bAutoActivate = true;
        [DiskSerializable]
        public bool bRemoveOnDeactivate = true;
        [DiskSerializable]
        public float Duration;

        protected override void InitItem(InventoryItem item)
        {
            // The cast requires each PowerupTemplate subclass to report a Powerup type from
            // GetItemType.
            Powerup powerup = (Powerup)item;
            powerup.bAutoActivate = bAutoActivate;
            powerup.bRemoveOnDeactivate = bRemoveOnDeactivate;
            powerup.Duration = this.Duration;
        }
    }

    public abstract class InventoryItem
    {
        public abstract void AddTo(Fighter owner, GameWorld world);

        public virtual void OnAdded(GameWorld world)
        {
        }

        public virtual void OnRemoved(GameWorld world)
        {
        }
    }

    public abstract class Powerup : InventoryItem
    {
        protected Fighter Owner;

        public bool bAutoActivate;
        public bool bRemoveOnDeactivate;
        public bool bActive { get; protected set; }

        public float Duration;
        protected float RemainingTime;
        protected bool bHasDuration;

        public override void AddTo(Fighter owner, GameWorld world)
        {
            Owner = owner;

            Type myType = GetType();
            // Repeats until RemovePowerup reports false, so every existing powerup of this exact
            // type is removed before this one is added.
            while (owner.Inventory.RemovePowerup(myType, world))
            {
            }

            owner.Inventory.AddPowerup(this, world);
        }

        public override void OnAdded(GameWorld world)
        {
            base.OnAdded(world);

            if (bAutoActivate)
                Activate(world);
        }

        public override void OnRemoved(GameWorld world)
        {
            base.OnRemoved(world);

            if (bActive)
                Deactivate(world);
        }

        public virtual void Update(GameWorld world, float deltaTime)
        {
            if (bHasDuration)
            {
                RemainingTime -= deltaTime;

                // Example: Duration 5 with deltaTime 0.5 reaches 0 and deactivates on the tenth
                // update.
                if (RemainingTime <= 0)
                    Deactivate(world);
            }
        }

        public virtual void Activate(GameWorld world)
        {
            // A Duration of 0 or less means no time limit; each activation restarts the countdown
            // at the full Duration.
            bHasDuration = Duration > 0;
            RemainingTime = Duration;
            bActive = true;
        }

        public virtual void Deactivate(GameWorld world)
        {
            bActive = false;
        }
    }
}
