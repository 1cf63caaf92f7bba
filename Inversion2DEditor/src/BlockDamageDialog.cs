/*
 * Builds a dialog that edits the two damage descriptors, InitialDamage and DamagePerSecond, on the
 * selected collision blocks. It lays out one widget per public Editable field of
 * Inversion2D.DamageDescriptor twice, once in each group box. Init stores the edited objects,
 * fills both boxes through ReflectFields and places an OK button below them. PropagateValues reads
 * the widgets back and writes the values into every object in the selection whose exact type is
 * EditableCollisionBlock.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using GameWork;

namespace Inversion2DEditor
{
    /// <summary>
    /// Dialog for editing the damage descriptors of collision blocks.
    /// </summary>
    public class BlockDamageDialog : ReflectionBasedEditingForm
    {
        /// <summary>
        /// Designer container released in Dispose; InitializeComponent here never assigns it, so it
        /// stays null unless set elsewhere.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private GroupBox InitialDamageGroupBox;
        private GroupBox ContinuousDamageGroupBox;

        ///<summary> Constructor. </summary>
        public BlockDamageDialog()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.InitialDamageGroupBox = new System.Windows.Forms.GroupBox();
            this.ContinuousDamageGroupBox = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // InitialDamageGroupBox
            // 
            this.InitialDamageGroupBox.Location = new System.Drawing.Point(13, 13);
            this.InitialDamageGroupBox.Name = "InitialDamageGroupBox";
            this.InitialDamageGroupBox.Size = new System.Drawing.Size(259, 184);
            this.InitialDamageGroupBox.TabIndex = 0;
            this.InitialDamageGroupBox.TabStop = false;
            this.InitialDamageGroupBox.Text = "Initial Damage";
            // 
            // ContinuousDamageGroupBox
            // 
            this.ContinuousDamageGroupBox.Location = new System.Drawing.Point(292, 13);
            this.ContinuousDamageGroupBox.Name = "ContinuousDamageGroupBox";
            this.ContinuousDamageGroupBox.Size = new System.Drawing.Size(259, 184);
            this.ContinuousDamageGroupBox.TabIndex = 1;
            this.ContinuousDamageGroupBox.TabStop = false;
            this.ContinuousDamageGroupBox.Text = "Damage Per Second";
            // 
            // BlockDamageDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(561, 212);
            this.Controls.Add(this.ContinuousDamageGroupBox);
            this.Controls.Add(this.InitialDamageGroupBox);
            this.KeyPreview = true;
            this.Name = "BlockDamageDialog";
            this.Text = "BlockDamageForm";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// EditObjects must be assigned before ReflectFields, because ExtractValue reads current
        /// values from it.
        /// </summary>
        public override void Init(DynamicArray<EditableObject> objects, string editedSubObjectPath, Type editedType)
        {
            EditedType = editedType;
            EditObjects = objects;
            ReflectFields();
            // Both boxes sit at Y 13 with height 184, so both bottoms are 197 and the OK button
            // goes at y 205, horizontally at half the form width.
            int yValue = Math.Max(InitialDamageGroupBox.Location.Y + InitialDamageGroupBox.Height,
                                  ContinuousDamageGroupBox.Location.Y + ContinuousDamageGroupBox.Height);
            AddOKButton(Width / 2, yValue + 8);
            SetDefaultKeys();
        }

        void ReflectFields()
        {
            // AddFieldToGroupBox returns the layout size that feeds the next call, so each field
            // is placed after the previous one.
            Size widgetSize = new Size(8, 23);
            // Shared by ref across both loops, so tab order runs through the first box and carries
            // on into the second.
            int tabIndex = 0;

            FieldInfo[] classFields = typeof(Inversion2D.DamageDescriptor).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            foreach (FieldInfo element in classFields)
            {
                // Only fields marked with EditableAttribute get widgets.
                if (null == Attribute.GetCustomAttribute(element, typeof(EditableAttribute)))
                    continue;

                // The path prefixes the descriptor field name with the block member, so a field
                // named X is read from InitialDamage.X of the blocks.
                string path = "InitialDamage." + element.Name;
                object value = ExtractValue(path, typeof(EditableCollisionBlock), EditObjects);

                widgetSize = AddFieldToGroupBox(InitialDamageGroupBox, widgetSize, element.Name, element,
                                                element.FieldType, value, ref tabIndex);
            }

            // Reset so the second box lays out from the same starting size as the first.
            widgetSize = new Size(8, 23);
            foreach (FieldInfo element in classFields)
            {
                if (null == Attribute.GetCustomAttribute(element, typeof(EditableAttribute)))
                    continue;

                string path = "DamagePerSecond." + element.Name;
                object value = ExtractValue(path, typeof(EditableCollisionBlock), EditObjects);

                widgetSize = AddFieldToGroupBox(ContinuousDamageGroupBox, widgetSize, element.Name, element,
                                                element.FieldType, value, ref tabIndex);
            }
        }

        protected override void PropagateValues()
        {
            // Takes the first object whose runtime type is exactly EditableCollisionBlock;
            // subclasses do not match this comparison.
            EditableCollisionBlock colBlock=null;
            foreach (EditableObject obj in EditObjects)
            {
                if (typeof(EditableCollisionBlock) == obj.GetType())
                {
                    colBlock = (EditableCollisionBlock)obj;
                    break;
                }
            }

            DynamicArray<FieldEditData> editDataInitial = GetFieldEditData(InitialDamageGroupBox.Controls, colBlock.InitialDamage);
            DynamicArray<FieldEditData> editDataDPS = GetFieldEditData(ContinuousDamageGroupBox.Controls, colBlock.DamagePerSecond);

            foreach (EditableObject obj in EditObjects)
            {
                if (typeof(EditableCollisionBlock) == obj.GetType())
                {
                    EditableCollisionBlock mutableObj = (EditableCollisionBlock)obj;
                    // When the edit data is null, that descriptor is left unchanged on every
                    // block.
                    if (null != editDataInitial)
                        PropagateValuesToStruct(editDataInitial, ref mutableObj.InitialDamage);
                    if (null != editDataDPS)
                        PropagateValuesToStruct(editDataDPS, ref mutableObj.DamagePerSecond);

                    // Rebuilds the block with its current closed state so the new damage values
                    // take effect.
                    mutableObj.UpdateBlock(mutableObj.bClosed);
                }
            }
        }
    }
}
