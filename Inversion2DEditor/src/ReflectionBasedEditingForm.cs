/*
 * Builds a Windows Forms dialog that reads the fields of an edited type through reflection and
 * adds one labeled control per field marked with GameWork.EditableAttribute, recursing into arrays
 * and nested values. Each control's Name holds a dot-separated field path such as "Points.2.X",
 * which GetFieldHierarchy later resolves back to a chain of FieldInfo steps. Controls the user
 * presses a key in or clicks are collected in EditedControls. On OK or Return, Apply opens an edit
 * transaction, reads only those controls, writes their values into every edited object along the
 * field chain, calls Update on each object and hands the transaction to the undo system. When
 * several objects are edited together, a field shows a starting value only if all of them agree;
 * Init must run before the form is shown, since it builds the controls and sizes the client area.
 */
namespace Inversion2DEditor {
    public class ReflectionBasedEditingForm : System.Windows.Forms.Form {
        public delegate void ApplyDelegate();

        /// <summary>
        /// Optional callback that Apply invokes after the transaction has been added to the undo
        /// system; when it is null the call is skipped.
        /// </summary>
        public ApplyDelegate OnApply;

        /// <summary>
        /// Wraps the single object in a one-element DynamicArray and forwards it to the array
        /// overload, so both entry points build the form the same way.
        /// </summary>
        public virtual void Init(EditableObject obj, string editedSubObjectPath, System.Type editedType) {
            GameWork.DynamicArray<EditableObject> objects = new GameWork.DynamicArray<EditableObject>();
            objects.Count = 1;
            objects[0] = obj;
            Init(objects, editedSubObjectPath, editedType);
        }

        /// <summary>
        /// Stores the edit targets before AddControls runs, because ReflectFields reads EditObjects
        /// to fill in starting values. editedSubObjectPath must not be null, since its Length is
        /// read; an empty path means the whole object is edited.
        /// </summary>
        public virtual void Init(GameWork.DynamicArray<EditableObject> objects, string editedSubObjectPath, System.Type editedType) {
            EditObjects = objects;
            EditedSubObjectPath = editedSubObjectPath;
            EditedType = editedType;
            AutoScroll = true;

            Text = editedSubObjectPath.Length > 0 ? editedSubObjectPath : editedType.Name;
            // ConvertFunctions is static, so the first Init of any form fills it and every later
            // form reuses the same table.
            if (null == ConvertFunctions)
                InitConvertFunctions();

            AddControls(editedSubObjectPath, editedType);
            // Runs after AddControls because it reads the group box and OK button that AddControls
            // creates. The width adds 16, twice ElementBorder, so a 350-pixel box gives a client
            // width of 366. The height reaches 8 pixels past the bottom of the OK button.
            ClientSize = new System.Drawing.Size(MainGroupBox.Width + 16, OKButton.Location.Y + OKButton.Height + 8);

            // KeyPreview lets the form see key presses before the focused field control does, so
            // Return and Escape work from any field; this is the same wiring that SetDefaultKeys
            // performs.
            KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(Keyboard_KeyDown);
        }

        /// <summary>
        /// Created by AddOKButton during Init; Apply sets its DialogResult to OK.
        /// </summary>
        public System.Windows.Forms.Button OKButton { get; protected set; }

        /// <summary>
        /// Lays out the main box at x = ElementBorder, fills it through ReflectFields, then sizes
        /// it from the last control added. Offsets only grow as controls are added, so that control
        /// is the lowest one: its bottom plus ElementBorder becomes the box height. With no
        /// editable fields the height is just ElementBorder.
        /// </summary>
        protected void AddControls(string editedSubObjectPath, System.Type editedType) {
            MainGroupBox = new System.Windows.Forms.GroupBox();
            MainGroupBox.Location = new System.Drawing.Point(ElementBorder, 0);
            MainGroupBox.AutoSize = true;
            MainGroupBox.Width = GroupBoxDefaultWidth;
            Controls.Add(MainGroupBox);

            ReflectFields(editedSubObjectPath, editedType);
            if (MainGroupBox.Controls.Count > 0) {
                System.Windows.Forms.Control lastControl = MainGroupBox.Controls[MainGroupBox.Controls.Count - 1];
                MainGroupBox.Height = lastControl.Location.Y + lastControl.Height + ElementBorder;
            } else {
                MainGroupBox.Height = ElementBorder;
            }

            // Centers the OK button under the main box, one ElementBorder below it; with the
            // default 350-pixel width the center x is 8 + 175 = 183.
            AddOKButton(MainGroupBox.Location.X + MainGroupBox.Width / 2, MainGroupBox.Location.Y + MainGroupBox.Height + ElementBorder);
        }

        protected void AddOKButton(int centerX, int topY) {
            OKButton = new System.Windows.Forms.Button();
            OKButton.Text = "OK";
            // Subtracts half of the button's current width so that its horizontal center, rather
            // than its left edge, lands on centerX.
            OKButton.Location = new System.Drawing.Point(centerX - OKButton.Width/2, topY);
            OKButton.Click += new System.EventHandler(OKButton_Click);
            Controls.Add(OKButton);
        }

        /// <summary>
        /// Picks an editor control for one field by its type and returns the offset where the next
        /// control should start. The checks run in order: int and uint, float, bool, string, enums,
        /// then arrays and DynamicArrayBase subclasses. Types castable to EditableObject get a
        /// picker button, and anything else is treated as a nested structure. Leaf controls use one
        /// tab index each; composite builders take tabIndex by ref so their nested leaves keep
        /// counting from the same sequence.
        /// </summary>
        public static System.Drawing.Size AddFieldToGroupBox(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, 
                string fieldPath, System.Reflection.FieldInfo field, System.Type fieldType, object initialValue, ref int tabIndex) {
            if (typeof(int) == fieldType || typeof(uint) == fieldType) {
                return AddIntegerEditControl(box, offset, fieldPath, field, fieldType, initialValue, tabIndex++);
            } else if (typeof(float) == fieldType) {
                return AddFloatEditControl(box, offset, fieldPath, field, fieldType, initialValue, tabIndex++);
            } else if (typeof(bool) == fieldType) {
                return AddCheckBoxEditControl(box, offset, fieldPath, fieldType, initialValue, tabIndex++);
            } else if (fieldType == typeof(string)) {
                return AddStringEditControl(box, offset, fieldPath, fieldType, initialValue, tabIndex++);
            } else if (fieldType.IsSubclassOf(typeof(System.Enum))) {
                return AddEnumEditControl(box, offset, fieldPath, fieldType, initialValue, tabIndex++);
            } else if (fieldType.IsArray || fieldType.IsSubclassOf(typeof(GameWork.DynamicArrayBase))) {
                return AddArrayEditControls(box, offset, fieldPath, field, initialValue, ref tabIndex);
            } else {
                // The field type itself serves as the editor type when it can be cast to
                // EditableObject; otherwise editorType is null and the nested-structure path is
                // taken.
                System.Type editorType = GameWork.TypeHelpers.TypeCanCastTo(fieldType, typeof(EditableObject)) ? fieldType : null;
                if (null != editorType) {
                    return AddObjectSelectionControl(box, offset, fieldPath, fieldType, editorType, initialValue, tabIndex++);
                } else {
                    return AddDataStructureEditControls(box, offset, fieldPath, fieldType, initialValue, ref tabIndex);
                }
            }
        }

        /// <summary>
        /// Puts the array in its own sub group box headed by the field name, then adds one child
        /// control per element with the path fieldPath + "." + index, for example "Points.0" and
        /// "Points.1". A null array shows only the label. Every element is passed the array's own
        /// FieldInfo, so a Min/Max range on the array field also bounds each numeric element.
        /// </summary>
        public static System.Drawing.Size AddArrayEditControls(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, string fieldPath, System.Reflection.FieldInfo field, object initialValue, ref int tabIndex) {
            System.Windows.Forms.GroupBox subGroupBox = new System.Windows.Forms.GroupBox();
            subGroupBox.Location = (System.Drawing.Point)offset;
            subGroupBox.Width = GroupBoxDefaultWidth;

            System.Drawing.Size currentOffset = new System.Drawing.Size(ElementBorder, ElementBorder);
            System.Windows.Forms.Label label = AddTextLabel(subGroupBox, currentOffset, GetFieldName(fieldPath));
            currentOffset.Height += label.Height + ElementBorder;
            // With a null value the loops are skipped, so the sub box holds only its heading
            // label.
            if (null != initialValue) {
                if (field.FieldType.IsSubclassOf(typeof(GameWork.DynamicArrayBase))) {
                    GameWork.DynamicArrayBase dynArray = (GameWork.DynamicArrayBase)initialValue;
                    System.Type elementType = ((GameWork.DynamicArrayBase)initialValue).GetElementType();
                    int count = dynArray.GetCount();
                    for (int index = 0; index < count; index++) {
                        // Only the height of the returned offset is carried over, so every element
                        // row starts at the same x position inside the sub box.
                        currentOffset.Height = AddFieldToGroupBox(subGroupBox, currentOffset, fieldPath + "." + index, field, elementType, dynArray.GetValue(index), ref tabIndex).Height;
                    }
                } else {
                    // For a plain array the element type comes from the declared field type,
                    // whereas a DynamicArrayBase reports its own element type.
                    System.Type elementType = field.FieldType.GetElementType();
                    System.Array array = (System.Array)initialValue;
                    int count = array.Length;
                    for (int index = 0; index < count; index++) {
                        currentOffset.Height = AddFieldToGroupBox(subGroupBox, currentOffset, fieldPath + "." + index, field, elementType, array.GetValue(index), ref tabIndex).Height;
                    }
                }
            }

            subGroupBox.AutoSize = true;
            box.Controls.Add(subGroupBox);
            // Moves the caller's offset below the whole sub box plus one ElementBorder of spacing,
            // so the next sibling control starts beneath the sub box.
            offset.Height += subGroupBox.Height;
            offset.Height += ElementBorder;

            return offset;
        }

        /// <summary>
        /// Shows a nested value as a sub group box whose rows are that value's own fields,
        /// including non-public ones, since FieldGatherBindingFlags is used. Inner fields need
        /// EditableAttribute unless TypeHelpers.IsElementaryType accepts the declared fieldType, in
        /// which case every field is shown. A null value yields just the heading.
        /// </summary>
        public static System.Drawing.Size AddDataStructureEditControls(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, 
                string fieldPath, System.Type fieldType, object initialValue, ref int tabIndex) {
            System.Windows.Forms.GroupBox subGroupBox = new System.Windows.Forms.GroupBox();
            subGroupBox.Location = (System.Drawing.Point)offset;
            subGroupBox.Width = GroupBoxDefaultWidth;

            System.Drawing.Size currentOffset = new System.Drawing.Size(ElementBorder, ElementBorder);
            System.Windows.Forms.Label label = AddTextLabel(subGroupBox, currentOffset, GetFieldName(fieldPath));
            currentOffset.Height += label.Height + ElementBorder;

            bool objTypeIsElementary = GameWork.TypeHelpers.IsElementaryType(fieldType);
            if (null != initialValue) {
                System.Type objectType = initialValue.GetType();
                // Fields are read from the runtime type of the value, not from the declared
                // fieldType, so an instance of a derived type shows the fields it adds.
                System.Reflection.FieldInfo[] fields = objectType.GetFields(FieldGatherBindingFlags);
                if (null != fields) {
                    foreach (System.Reflection.FieldInfo field in fields) {
                        System.Type innerFieldType = field.FieldType;
                        GameWork.EditableAttribute attr = System.Attribute.GetCustomAttribute(field, typeof(GameWork.EditableAttribute)) as GameWork.EditableAttribute;
                        if (null == attr && !objTypeIsElementary) 
                            continue;
                        // SelectableType on the attribute replaces the field's declared type when
                        // the editor control is chosen, which can, for example, turn the field
                        // into an object picker.
                        if (null != attr && null != attr.SelectableType) {
                            innerFieldType = GameWork.TypeHelpers.FindType(attr.SelectableType);
                        }
                        // Unlike the array loop, this replaces the whole offset, and each child
                        // path extends the parent's, as in "Settings.Speed".
                        currentOffset = AddFieldToGroupBox(subGroupBox, currentOffset, 
                            fieldPath + "." + field.Name, field, innerFieldType, field.GetValue(initialValue), ref tabIndex);
                    }
                }
            }

            subGroupBox.AutoSize = true;
            box.Controls.Add(subGroupBox);
            offset.Height += subGroupBox.Height;
            offset.Height += ElementBorder;

            return offset;
        }

        public static System.Drawing.Size AddIntegerEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Reflection.FieldInfo field, System.Type fieldType, object initialValue, int tabIndex) {
            // Integers share the numeric editor; the int and uint cases are told apart inside
            // AddNumberEditControl by fieldType.
            return AddNumberEditControl(box, offset, fieldPath, field, fieldType, initialValue, tabIndex);
        }

        public static System.Drawing.Size AddFloatEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Reflection.FieldInfo field, System.Type fieldType, object initialValue, int tabIndex) {
            return AddNumberEditControl(box, offset, fieldPath, field, fieldType, initialValue, tabIndex);
        }
        
        /// <summary>
        /// Places the label on the left and a NumericUpDown at three quarters of the box width. For
        /// a 350-pixel box that is x = 262 and width 350/4 - 8 = 79. Bounds come from the field's
        /// EditableAttribute when Min and Max differ. Without them the bounds are widened around
        /// the starting value, beginning from the NumericUpDown defaults of 0 to 100.
        /// </summary>
        public static System.Drawing.Size AddNumberEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Reflection.FieldInfo field, System.Type fieldType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));

            System.Windows.Forms.NumericUpDown numberEditBox = new System.Windows.Forms.NumericUpDown();
            numberEditBox.Name = fieldPath;
            numberEditBox.Location = new System.Drawing.Point(box.Size.Width * 3 / 4, label.Location.Y);
            numberEditBox.Size = new System.Drawing.Size(box.Size.Width / 4 - ElementBorder, TextLabelSize);
            numberEditBox.TabIndex = tabIndex;

            bool hasRange = false;
            GameWork.EditableAttribute editAttribute = System.Attribute.GetCustomAttribute(field, 
                typeof(GameWork.EditableAttribute)) as GameWork.EditableAttribute;
            if (null != editAttribute) {
                // Max is taken as the larger of Min and Max, so a reversed pair such as Min 5, Max
                // 2 gives 5..5; because the two are equal, hasRange stays false and no attribute
                // bounds are applied.
                decimal min = (decimal)editAttribute.Min, max = (decimal)System.Math.Max(editAttribute.Min, editAttribute.Max);
                if ((hasRange = min != max)) {
                    numberEditBox.Minimum = min;
                    numberEditBox.Maximum = max;
                }
            }

            if (null != initialValue) {
                if (typeof(float) == fieldType) {
                    // Float fields show three decimal places; the bounds are then made symmetric
                    // around zero to fit the value.
                    numberEditBox.DecimalPlaces = 3;
                    decimal value = (decimal)(float)(float)initialValue;
                    // Without a range, a value of 250 raises Maximum to 500 and sets Minimum to
                    // -500. A value of -300 first gives -100..100, and because -100 is still above
                    // the value, Minimum becomes -600 and Maximum becomes 600.
                    if (!hasRange) {
                        if (numberEditBox.Maximum < value)
                            numberEditBox.Maximum = value * 2;
                        numberEditBox.Minimum = -numberEditBox.Maximum;

                        if (numberEditBox.Minimum > value) {
                            numberEditBox.Minimum = value * 2;
                            numberEditBox.Maximum = -numberEditBox.Minimum;
                        }
                    }
                    numberEditBox.Value = value;
                } else if (typeof(int) == fieldType) {
                    int value = (int)initialValue;
                    if (!hasRange) {
                        // Without a range, the lower bound drops to the value when it is negative;
                        // for -5 the bounds become -5..100, and for 250 they become 0..250.
                        numberEditBox.Minimum = System.Math.Min(value, 0);
                        numberEditBox.Maximum = System.Math.Max(numberEditBox.Maximum, value);
                    }
                    // Clamps the value into Minimum..Maximum before assigning it, because
                    // NumericUpDown rejects a Value outside its bounds. This matters when an
                    // attribute range excludes the stored value.
                    numberEditBox.Value = System.Math.Min(System.Math.Max(value, numberEditBox.Minimum), numberEditBox.Maximum);
                } else if (typeof(uint) == fieldType) {
                    uint value = (uint)initialValue;
                    if (!hasRange) {
                        // Unsigned values never go below zero, so only the upper bound is raised
                        // to fit the value.
                        numberEditBox.Minimum = 0;
                        numberEditBox.Maximum = System.Math.Max(numberEditBox.Maximum, value);
                    }
                    numberEditBox.Value = value;
                }
            }
            
            // When the bounds were derived rather than given and ended up equal, widens them by
            // one so the control still has a span.
            if (!hasRange && numberEditBox.Minimum == numberEditBox.Maximum)
                numberEditBox.Maximum = numberEditBox.Minimum + 1;
            // Registers the control and returns the offset below this row.
            return AddFieldEditControlToGroupBox(box, numberEditBox, label, offset);
        }

        /// <summary>
        /// A TextBox placed at three quarters of the box width; a null starting value leaves it
        /// empty, since casting null to string gives null.
        /// </summary>
        public static System.Drawing.Size AddStringEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Type fieldType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));

            System.Windows.Forms.TextBox textEditBox = new System.Windows.Forms.TextBox();
            textEditBox.Name = fieldPath;
            textEditBox.Location = new System.Drawing.Point(box.Size.Width * 3 / 4, label.Location.Y);
            textEditBox.TabIndex = tabIndex;
            textEditBox.Text = (string)initialValue;

            return AddFieldEditControlToGroupBox(box, textEditBox, label, offset);
        }

        /// <summary>
        /// Enums that TypeHelpers.IsBitfieldType accepts become a checked list, so that several
        /// flags can be set; all others become a single-choice combo box.
        /// </summary>
        public static System.Drawing.Size AddEnumEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Type fieldType, object initialValue, int tabIndex) {
            if (GameWork.TypeHelpers.IsBitfieldType(fieldType))
                return AddCheckedListBox(box, offset, fieldPath, fieldType, initialValue, tabIndex);
            else
                return AddComboBox(box, offset, fieldPath, fieldType, initialValue, tabIndex);
        }

        public static System.Drawing.Size AddCheckBoxEditControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Type fieldType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));

            System.Windows.Forms.CheckBox checkBox = new System.Windows.Forms.CheckBox();
            checkBox.Name = fieldPath;
            checkBox.Location = new System.Drawing.Point(box.Size.Width * 3 / 4, label.Location.Y);
            checkBox.TabIndex = tabIndex;
            // A null starting value, for example when the edited objects disagree, shows the box
            // unchecked.
            checkBox.Checked = initialValue != null && (bool)initialValue;

            return AddFieldEditControlToGroupBox(box, checkBox, label, offset);
        }

        /// <summary>
        /// Lists every enum name as a checkable item and checks an item when all of its bits are
        /// set in the starting value. With a value of 5, names worth 1, 4 and 5 are checked and a
        /// name worth 2 is not. A name worth 0 is never checked, because its AND result is 0.
        /// </summary>
        public static System.Drawing.Size AddCheckedListBox(System.Windows.Forms.GroupBox box, System.Drawing.Size offset,
                string fieldPath, System.Type fieldType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));
            
            System.Windows.Forms.CheckedListBox checkList = new System.Windows.Forms.CheckedListBox();
            checkList.Name = fieldPath;
            // Moves the list right of a long label when the label would otherwise overlap the
            // usual three-quarter column.
            checkList.Location = new System.Drawing.Point(System.Math.Max(box.Size.Width * 3 / 4, label.Width + ElementBorder), label.Location.Y);
            checkList.TabIndex = tabIndex;
            checkList.CheckOnClick = true;

            string[] valueNames = GameWork.TypeHelpers.GetEnumValueNames(fieldType);
            checkList.Items.AddRange(valueNames);
            int wChars = 0;
            for (int i = 0; i < valueNames.Length; ++i) {
                string name = valueNames[i];
                wChars = System.Math.Max(name.Length, wChars);
                int bits = GameWork.TypeHelpers.GetEnumValue(fieldType, name);
                int value = initialValue != null ? (int)initialValue : 0;
                int bitAndResult = value & bits;
                if (0 != bitAndResult && bitAndResult == bits)
                    checkList.SetItemChecked(i, true);
            }

            // The width fits the longest name at TextCharacterWidth pixels per character plus a
            // border. A 12-character name gives 12*6 + 8 = 80, which beats 79 in a 350-pixel box.
            // The height allows one TextLabelSize row per item.
            int fullWidth = System.Math.Max(box.Size.Width / 4 - ElementBorder, wChars * TextCharacterWidth + ElementBorder);
            checkList.ClientSize = new System.Drawing.Size(fullWidth, TextLabelSize * valueNames.Length);

            return AddFieldEditControlToGroupBox(box, checkList, label, offset);
        }

        public static System.Drawing.Size AddComboBox(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, 
                string fieldPath, System.Type fieldType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));

            System.Windows.Forms.ComboBox comboBox = new System.Windows.Forms.ComboBox();
            comboBox.Name = fieldPath;
            comboBox.Location = new System.Drawing.Point(box.Size.Width * 3 / 4, label.Location.Y);
            comboBox.Width = box.Size.Width / 4 - ElementBorder;
            comboBox.TabIndex = tabIndex;
            // DropDownList restricts the user to the enum's names, so reading SelectedItem back
            // always yields a name that GetEnumValue knows.
            comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

            string[] values = GameWork.TypeHelpers.GetEnumValueNames(fieldType);
            comboBox.Items.AddRange(values);
            if (initialValue != null && comboBox.Items.Count > 0)
                comboBox.SelectedIndex = System.Array.FindIndex(values, name => GameWork.TypeHelpers.GetEnumValue(fieldType, name) == (int)initialValue);
            return AddFieldEditControlToGroupBox(box, comboBox, label, offset);
        }

        /// <summary>
        /// A button that starts object picking. Its Tag holds a KeyValuePair of the expected type
        /// and the current object, which OnPickEditableObject and ExtractObjectValueFromControlTag
        /// read back. The caption is the object's ToString cut to at most 10 characters, or "Set"
        /// when there is none.
        /// </summary>
        public static System.Drawing.Size AddObjectSelectionControl(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, 
                string fieldPath, System.Type fieldType, System.Type editorType, object initialValue, int tabIndex) {
            System.Windows.Forms.Label label = AddTextLabel(box, offset, GetFieldName(fieldPath));
            
            System.Windows.Forms.Button button = new System.Windows.Forms.Button();
            button.Text = initialValue != null ? initialValue.ToString() : "Set";
            button.Text = button.Text.Substring(0, System.Math.Min(button.Text.Length, 10));
            button.Name = fieldPath;
            button.Tag = new System.Collections.Generic.KeyValuePair<System.Type, object>(fieldType, initialValue);
            button.Location = new System.Drawing.Point(System.Math.Max(box.Size.Width * 3 / 4, label.Location.X + label.Width + ElementBorder), label.Location.Y);
            button.AutoSize = true;
            button.Click += new System.EventHandler(OnPickEditableObject);

            // Passes no label here, so only the button's height advances the offset for this row,
            // although the label was still added to the box.
            return AddFieldEditControlToGroupBox(box, button, null, offset);
        }

        /// <summary>
        /// Adds a label at the given offset and returns it, so callers can align their control with
        /// label.Location.Y and measure the row height from it.
        /// </summary>
        public static System.Windows.Forms.Label AddTextLabel(System.Windows.Forms.GroupBox box, System.Drawing.Size offset, string text) {
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            label.AutoSize = true;
            label.Location = (System.Drawing.Point)offset;
            label.Name = "label_" + box.Name + "_" + text;
            label.Size = new System.Drawing.Size(box.Size.Width * 3 / 4 - ElementBorder*2, TextLabelSize);
            label.Text = text;
            box.Controls.Add(label);
            return label;
        }
        
        /// <summary>
        /// Hooks KeyPress and MouseDown to OnFieldEdited; only controls that received one of these
        /// are read back by Apply. The returned offset moves down by the taller of label and
        /// control plus ElementBorder: with a 15-pixel label and a 20-pixel control, the offset
        /// moves 28 pixels.
        /// </summary>
        public static System.Drawing.Size AddFieldEditControlToGroupBox(System.Windows.Forms.GroupBox box, System.Windows.Forms.Control control, System.Windows.Forms.Label label, System.Drawing.Size offset) {
            control.KeyPress += new System.Windows.Forms.KeyPressEventHandler(OnFieldEdited);
            control.MouseDown += new System.Windows.Forms.MouseEventHandler(OnFieldEdited);
            box.Controls.Add(control);
            int maxHeight = System.Math.Max(null != label ? label.Size.Height : 0, control.Size.Height) + ElementBorder;
            return new System.Drawing.Size(offset.Width, offset.Height + maxHeight);
        }

        /// <summary>
        /// Matches the exact control type, so a subclass of ComboBox or CheckedListBox falls
        /// through and yields -1.
        /// </summary>
        protected static int ExtractEnumValueFromListControl(System.Windows.Forms.ListControl listControl, System.Type enumType) {
            System.Type controlType = listControl.GetType();
            if (typeof(System.Windows.Forms.ComboBox) == controlType)
                return ExtractEnumValueFromComboBox((System.Windows.Forms.ComboBox)(object)listControl, enumType);
            else if (typeof(System.Windows.Forms.CheckedListBox) == controlType)
                return ExtractEnumValueFromCheckedListBox((System.Windows.Forms.CheckedListBox)(object)listControl, enumType);
            else
                return -1;
        }

        protected static int ExtractEnumValueFromComboBox(System.Windows.Forms.ComboBox comboBox, System.Type enumType) {
            // No selection yields -1.
            if (null == comboBox.SelectedItem)
                return -1;
            int ret = GameWork.TypeHelpers.GetEnumValue(enumType, comboBox.SelectedItem.ToString());
            return ret;
        }

        /// <summary>
        /// Copies the checked item names and ORs their values together.
        /// </summary>
        protected static int ExtractEnumValueFromCheckedListBox(System.Windows.Forms.CheckedListBox listBox, System.Type enumType) {
            object[] items = new object[listBox.CheckedItems.Count];
            listBox.CheckedItems.CopyTo(items, 0);
            return CombineItemsIntoEnum(items, enumType);
        }

        /// <summary>
        /// ORs the value of each item's name; checking "A" (1) and "C" (4) gives 5, and an empty
        /// selection gives 0.
        /// </summary>
        protected static int CombineItemsIntoEnum(object[] items, System.Type enumType) {
            if (items.Length == 0)
                return 0;

            int result = 0;
            foreach (object item in items) {
                string name = item.ToString();
                int t = GameWork.TypeHelpers.GetEnumValue(enumType, name);
                result |= t;
            }

            return result;
        }

        /// <summary>
        /// Builds the main rows from the public instance fields that carry EditableAttribute. When
        /// a sub-object path is given, the reflected type is the runtime type of the value at that
        /// path in the first object. Each row's starting value is gathered across all edited
        /// objects, and rows start at (ElementBorder, 2*ElementBorder).
        /// </summary>
        protected void ReflectFields(string editedSubObjectPath, System.Type editedType) {
            System.Type typeToReflect = editedType;
            if (!editedSubObjectPath.Equals("")) {
                // A one-element array holding only the first object, so ExtractValue reads the
                // sub-object from that object alone.
                GameWork.DynamicArray<EditableObject> array = new GameWork.DynamicArray<EditableObject>(1);
                array.Add(EditObjects[0]);
                object toImitate = ExtractValue(editedSubObjectPath, editedType, array);
                typeToReflect = toImitate.GetType();
            }

            System.Reflection.FieldInfo[] fields = typeToReflect.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy);
            System.Drawing.Size groupBoxOffset = new System.Drawing.Size(ElementBorder, 2 * ElementBorder);

            int tabIndex = 0;
            for (int index = 0; index < fields.Length; ++index) {
                System.Reflection.FieldInfo field = fields[index];
                GameWork.EditableAttribute editableAttribute = System.Attribute.GetCustomAttribute(field, typeof(GameWork.EditableAttribute)) as GameWork.EditableAttribute;
                if (null == editableAttribute)
                    continue;

                // GameWork.TransactableAttribute.CheckValidity is called on every editable field
                // before its control is built.
                GameWork.TransactableAttribute.CheckValidity(field);
                System.Type type = field.FieldType;
                if (null != editableAttribute.SelectableType) {
                    type = GameWork.TypeHelpers.FindType(editableAttribute.SelectableType);
                }

                string fieldPath = editedSubObjectPath.Length > 0 ? editedSubObjectPath + "." + field.Name : field.Name;                
                // Null here means the edited objects disagree or the value is null; the control
                // then shows its empty or default state.
                object value = ExtractValue(fieldPath, editedType, EditObjects);
                System.Drawing.Size newOffset = AddFieldToGroupBox(MainGroupBox, groupBoxOffset, fieldPath, field, type, value, ref tabIndex);
                groupBoxOffset = newOffset;
            }
        }

        /// <summary>
        /// Resolves the path once against the first object, then walks the same FieldInfo chain on
        /// each object castable to objType, indexing into plain arrays where a step records an
        /// index. The value is returned only if every such object yields an Equals-equal value:
        /// Health 10 and 10 gives 10, while 10 and 12 gives null. Types that do not override Equals
        /// compare by reference here.
        /// </summary>
        protected static object ExtractValue(string fieldPath, System.Type objType, GameWork.DynamicArray<EditableObject> objects) {
            if (0 == objects.Count)
                return null;
            FieldHierarchyInfo[] hierarchy = GetFieldHierarchy(fieldPath, objType, objects[0]);

            bool first = true;
            object totalValue = null;
            foreach (EditableObject editObj in objects) {
                if (!GameWork.TypeHelpers.TypeCanCastTo(editObj.GetType(), objType))
                    continue;

                object value = editObj;
                // Starts at slot 1 because slot 0 is the root itself, which value already holds.
                for (int i=1; i<hierarchy.Length; ++i) {
                    value = hierarchy[i].Field.GetValue(value);
                    if (hierarchy[i].Field.FieldType.IsArray && null != value) {
                        System.Array arrayValue = (System.Array)value;
                        value = arrayValue.GetValue(hierarchy[i].Index);
                    }
                }

                if (first)
                    totalValue = value;
                else if (null == totalValue || !totalValue.Equals(value))
                    return null;
                first = false;
            }
            return totalValue;
        }
        
        /// <summary>
        /// One resolved step of a field path: the field, the value it held in the object used for
        /// resolution, and the element index when that field is an array.
        /// </summary>
        protected struct FieldHierarchyInfo {
            public object Value;
            public System.Reflection.FieldInfo Field;
            public int Index;
        }

        /// <summary>
        /// Splits the path at dots and resolves each segment on the declared type, falling back to
        /// the runtime type of the current value for fields declared on a derived type. A numeric
        /// segment after an array is consumed as an index. A DynamicArrayBase takes two slots: its
        /// own field and its internal "data" field carrying the index. For "Points.2.X" with Points
        /// a plain array, the slots become root, Points with Index 2, and X. An index that fails to
        /// parse becomes 0.
        /// </summary>
        private static FieldHierarchyInfo[] GetFieldHierarchy(string fieldPath, System.Type objType, object rootObject) {
            char[] split = { '.' };
            string[] fieldPathList = fieldPath.Split(split);
            // Slot 0 holds the root object with no field. Each later slot holds the field for one
            // path segment, except that a plain array index segment shares its array's slot.
            FieldHierarchyInfo[] hierarchyInfo = new FieldHierarchyInfo[fieldPathList.Length + 1];
            System.Type currentType = objType;
            object currentValue = rootObject;
            hierarchyInfo[0].Value = currentValue;
            hierarchyInfo[0].Field = null;
            hierarchyInfo[0].Index = 0;
            int skipped = 0;
            for (int i=1; i<=fieldPathList.Length; ++i) {
                System.Reflection.FieldInfo field = currentType.GetField(fieldPathList[i-1], FieldGatherBindingFlags);
                // Values are read only while the chain is non-null, so resolution can go on past a
                // null object using declared types alone.
                if (null == field && null != currentValue)
                    field = currentValue.GetType().GetField(fieldPathList[i-1], FieldGatherBindingFlags);
                System.Type nextType = field.FieldType;
                object nextValue = null;
                if (null != currentValue)
                    nextValue = field.GetValue(currentValue);
                hierarchyInfo[i - skipped].Field = field;
                hierarchyInfo[i - skipped].Index = 0;
                hierarchyInfo[i - skipped].Value = nextValue;

                // Steps into the DynamicArray's "data" field in the next slot, records the element
                // index there, and continues with the element's type and value.
                if (field.FieldType.IsSubclassOf(typeof(GameWork.DynamicArrayBase)) && fieldPathList.Length > i) {
                    GameWork.DynamicArrayBase arrayValue = (GameWork.DynamicArrayBase)nextValue;
                    int fieldIndex;
                    bool converted = int.TryParse(fieldPathList[i], out fieldIndex);
                    System.Reflection.FieldInfo nextField = field.FieldType.GetField("data", FieldGatherBindingFlags);
                    ++i;
                    hierarchyInfo[i - skipped].Value = nextField.GetValue(arrayValue);
                    hierarchyInfo[i - skipped].Field = nextField;
                    hierarchyInfo[i - skipped].Index = fieldIndex;
                    nextType = nextField.FieldType.GetElementType();
                    nextValue = arrayValue.GetValue(fieldIndex);
                } else if (field.FieldType.IsArray && fieldPathList.Length > i) {
                    // A plain array keeps its own slot and records the element index there.
                    int fieldIndex;
                    int.TryParse(fieldPathList[i], out fieldIndex);
                    ++i;
                    ++skipped;
                    // The ++skipped above keeps the write in the array's own slot, so the index
                    // lands beside the array field rather than in a new slot.
                    hierarchyInfo[i - skipped].Index = fieldIndex;
                    nextType = field.FieldType.GetElementType();
                    nextValue = null != nextValue ? ((System.Array)nextValue).GetValue(fieldIndex) : null;
                }

                currentType = nextType;
                currentValue = nextValue;
            }

            // Drops the trailing slots left unused by consumed index segments.
            System.Array.Resize(ref hierarchyInfo, hierarchyInfo.Length - skipped);
            return hierarchyInfo;
        }

        /// <summary>
        /// The value read from one edited control, together with the field and element index it is
        /// written to.
        /// </summary>
        protected struct FieldEditData {
            public System.Windows.Forms.Control Control;
            public string FieldPath;
            public System.Reflection.FieldInfo Field;
            public int Index;
            public object Value;
        }

        /// <summary>
        /// Turns edited controls into FieldEditData by resolving each control's Name as a path
        /// against rootObject and reading a value of the matching kind from the control. It returns
        /// null when there are no objects or no edited controls. Controls whose leaf type has no
        /// reader, and pickers without a usable value, are skipped. PropagateValues passes
        /// EditedControls itself, so the membership test always passes in that call.
        /// </summary>
        protected GameWork.DynamicArray<FieldEditData> GetFieldEditData(System.Collections.ICollection controlsOfInterest, object rootObject) {
            if (0 == EditObjects.Count || null == EditedControls || 0 == EditedControls.Count)
                return null;
            GameWork.DynamicArray<FieldEditData> editData = new GameWork.DynamicArray<FieldEditData>(controlsOfInterest.Count);
            foreach (System.Windows.Forms.Control control in controlsOfInterest) {
                bool edited = false;
                foreach (System.Windows.Forms.Control editedControl in EditedControls) {
                    if (editedControl == control) {
                        edited = true;
                        break;
                    }
                }
                if (!edited)
                    continue;

                if ("" == control.Name)
                    continue;
                string fieldPath = control.Name;

                FieldHierarchyInfo[] hierarchy = GetFieldHierarchy(fieldPath, rootObject.GetType(), rootObject);
                // The last slot is the leaf; for an array element its Field is the array, so the
                // element type is taken in that case.
                FieldHierarchyInfo fieldHierarchyInfo = hierarchy[hierarchy.Length - 1];

                FieldEditData newEditData = new FieldEditData();
                newEditData.Control = control;
                newEditData.FieldPath = fieldPath;
                newEditData.Field = fieldHierarchyInfo.Field;
                newEditData.Index = fieldHierarchyInfo.Index;
                System.Type leafType = newEditData.Field.FieldType.IsArray ? newEditData.Field.FieldType.GetElementType() : newEditData.Field.FieldType;

                // Only object-picker buttons set a Tag, so the Tag is checked before the leaf-type
                // tests; a picker with nothing usable is left out and its field keeps its old
                // value.
                if (null != newEditData.Control.Tag) {
                    newEditData.Value = ExtractObjectValueFromControlTag(newEditData.Control.Tag);
                    if (null == newEditData.Value) {
                        continue;
                    }
                } else if (typeof(int) == leafType) {
                    newEditData.Value = (int)((System.Windows.Forms.NumericUpDown)(object)control).Value;
                } else if (typeof(uint) == leafType) {
                    newEditData.Value = (uint)((System.Windows.Forms.NumericUpDown)(object)control).Value;
                } else if (typeof(float) == leafType) {
                    newEditData.Value = (float)(float)((System.Windows.Forms.NumericUpDown)(object)control).Value;
                } else if (typeof(bool) == leafType) {
                    newEditData.Value = ((System.Windows.Forms.CheckBox)(object)control).Checked;
                } else if (typeof(string) == leafType) {
                    newEditData.Value = ((System.Windows.Forms.TextBox)(object)control).Text;
                } else if (leafType.IsSubclassOf(typeof(System.Enum))) {
                    // The enum value is stored as a plain int, whether it came from a combo box or
                    // a checked list.
                    newEditData.Value = ExtractEnumValueFromListControl((System.Windows.Forms.ListControl)(object)control, leafType);
                } else {
                    continue;
                }

                editData.Add(newEditData);
            }
            return editData;
        }

        /// <summary>
        /// Unpacks a picker button's Tag, a pair of expected type and held object. A runtime type
        /// listed in ConvertFunctions is converted by that function; an exact match with the
        /// expected type is returned as is. Otherwise the first field of the object castable to the
        /// expected type supplies the value. A null object, or no castable field, gives null.
        /// </summary>
        protected object ExtractObjectValueFromControlTag(object tag) {
            System.Collections.Generic.KeyValuePair<System.Type, object> tagPair = 
                    (System.Collections.Generic.KeyValuePair < System.Type, object >)tag;
            object value = tagPair.Value;
            if (null == value)
                return null;
            System.Type testType = value.GetType();

            if (ConvertFunctions.ContainsKey(testType)) {
                ConvertFunction convertFunc = ConvertFunctions[testType];
                return convertFunc((EditableObject)value);
            } else if (tagPair.Key == testType) {
                return value;
            } else {
                System.Reflection.FieldInfo[] fields = testType.GetFields(FieldGatherBindingFlags);
                foreach (System.Reflection.FieldInfo field in fields) {
                    if (!GameWork.TypeHelpers.TypeCanCastTo(field.FieldType, tagPair.Key))
                        continue;

                    object result = field.GetValue(tagPair.Value);
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Pixel height of one text row, also used as the height of each CheckedListBox item.
        /// </summary>
        public const int TextLabelSize = 15;
        /// <summary>
        /// Spacing in pixels between controls and inside group box edges.
        /// </summary>
        public const int ElementBorder = 8;
        /// <summary>
        /// Approximate pixel width per character, used to size checked lists from their longest
        /// name.
        /// </summary>
        public const int TextCharacterWidth = 6;
        public const int GroupBoxDefaultWidth = 350;
        public const int EditControlWidthFraction = 4;
        protected delegate object ConvertFunction(EditableObject obj);
        /// <summary>
        /// Includes non-public members, unlike the public-only flags ReflectFields uses for the
        /// top-level fields.
        /// </summary>
        protected const System.Reflection.BindingFlags FieldGatherBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy;

        /// <summary>
        /// Being static, it finds its form by walking the Parent chain from the control to the
        /// first ancestor derived from Form. It records the control in that form's EditedControls
        /// through ArrayHelpers.AddUniqueReference, and does nothing when the ancestor is not a
        /// ReflectionBasedEditingForm.
        /// </summary>
        protected static void OnFieldEdited(object sender, System.EventArgs e) {
            if (!sender.GetType().IsSubclassOf(typeof(System.Windows.Forms.Control)))
                return;

            System.Windows.Forms.Control control = (System.Windows.Forms.Control)sender;
            System.Windows.Forms.Control ancestor = control;
            while (null != ancestor && !ancestor.GetType().IsSubclassOf(typeof(System.Windows.Forms.Form))) {
                ancestor = ancestor.Parent;
            }

            if (null == ancestor)
                return;
            if (!GameWork.TypeHelpers.TypeCanCastTo(ancestor.GetType(), typeof(ReflectionBasedEditingForm)))
                return;

            ReflectionBasedEditingForm form = (ReflectionBasedEditingForm)(object)ancestor;
            GameWork.Types.ArrayHelpers.AddUniqueReference(form.EditedControls, control);
        }
        
        /// <summary>
        /// Makes an ObjectSelectionTool, given the expected type and the button, the current tool
        /// of the editor's viewport, then marks the button as edited so that Apply reads its Tag.
        /// </summary>
        protected static void OnPickEditableObject(object sender, System.EventArgs args) {
            System.Windows.Forms.Button button = (System.Windows.Forms.Button)sender;
            System.Collections.Generic.KeyValuePair<System.Type, object> tag = 
                    (System.Collections.Generic.KeyValuePair<System.Type, object>)button.Tag;
            System.Type objType = tag.Key;

            ObjectSelectionTool tool = new ObjectSelectionTool(objType, button);
            Editor.GetEditor().ViewportForm.arenaEditorViewportControl1.CurrentTool = tool;

            OnFieldEdited(sender, args);
        }

        /// <summary>
        /// BeginEdit is called on all objects before any value is written, and FinishEdit after
        /// every object has run Update; the transaction is then added to the undo system. This
        /// happens even when no control was edited. Afterwards the OnApply callback runs, and the
        /// OK button's DialogResult is set.
        /// </summary>
        protected void Apply() {
            Transaction transaction = new Transaction(ETransactionType.Edit);
            transaction.BeginEdit(EditObjects);
            
            PropagateValues();
            foreach (EditableObject editObj in EditObjects) {
                editObj.Update();
            }
            transaction.FinishEdit(EditObjects);
            UndoSystem.GetUndoSystem().AddTransaction(transaction);
            if (null != (object)OnApply)
                OnApply();
            OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// Reads the edited controls once, resolving their paths against the first object, and
        /// writes the same values into every edited object; with no edits it returns without
        /// writing.
        /// </summary>
        protected virtual void PropagateValues() {
            if (EditObjects.Count < 1)
                return;
            GameWork.DynamicArray<FieldEditData> fieldEditValues = GetFieldEditData(EditedControls, EditObjects[0]);
            if (null == fieldEditValues)
                return;
            foreach (EditableObject editObj in EditObjects) {
                PropagateValuesToObject(fieldEditValues, editObj);
            }
        }

        /// <summary>
        /// For each edit, resolves the path on this object, writes the leaf, then walks back toward
        /// the root, setting each child on its parent. Array elements are read, changed and stored
        /// back because Array.GetValue returns a boxed copy for structs. For "Points.2.X", X is set
        /// on a copy of Points[2], the copy is stored into the array, and then Points is written
        /// back to the root.
        /// </summary>
        protected static void PropagateValuesToObject(GameWork.DynamicArray<FieldEditData> values, object obj) {
            foreach (FieldEditData editData in values) {
                FieldHierarchyInfo[] hierarchy = GetFieldHierarchy(editData.FieldPath, obj.GetType(), obj);
                object value = editData.Value;
                // When the leaf is an array element, the value goes into the array at its index
                // and the whole array becomes the value written into the parent.
                if (hierarchy[hierarchy.Length - 1].Field.FieldType.IsArray) {
                    System.Array array = (System.Array)hierarchy[hierarchy.Length - 1].Value;
                    int topIndex = hierarchy[hierarchy.Length - 1].Index;
                    array.SetValue(value, topIndex);
                    value = array;
                }
                for (int i=hierarchy.Length - 1; i>0; --i) {
                    FieldHierarchyInfo child = hierarchy[i];
                    FieldHierarchyInfo parent = hierarchy[i-1];

                    if (null != parent.Field && parent.Field.FieldType.IsArray) {
                        System.Array array = (System.Array)parent.Value;
                        object toWriteTo = array.GetValue(parent.Index);
                        child.Field.SetValue(toWriteTo, value);
                        array.SetValue(toWriteTo, parent.Index);
                    } else {
                        child.Field.SetValue(parent.Value, value);
                    }

                    // Carries the parent upward, so a changed struct is itself written into its
                    // own parent on the next step.
                    value = parent.Value;
                }
            }
        }

        /// <summary>
        /// Boxes dest, writes into the boxed copy, then unboxes it back into dest, because writes
        /// made through reflection to a struct only stick on a boxed instance.
        /// </summary>
        protected static void PropagateValuesToStruct<T>(GameWork.DynamicArray<FieldEditData> values, ref T dest) where T : struct {
            object obj = dest;
            PropagateValuesToObject(values, obj);
            dest = (T)obj;
        }

        private void OKButton_Click(object sender, System.EventArgs args) {
            // Applies the edits before closing the form.
            Apply();
            Close();
        }

        protected void Keyboard_KeyDown(object sender, System.Windows.Forms.KeyEventArgs args) {
            if (System.Windows.Forms.Keys.Return == args.KeyCode) {
                // Moving focus to the OK button first takes it off the control being typed in,
                // which lets a control such as NumericUpDown commit typed text before Apply reads
                // it.
                OKButton.Focus();
                Apply();
                Close();
            } else if (System.Windows.Forms.Keys.Escape == args.KeyCode) {
                Close();
            }
        }

        /// <summary>
        /// The same Return/Escape key wiring that Init performs.
        /// </summary>
        protected void SetDefaultKeys() {
            KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(Keyboard_KeyDown);
        }

        /// <summary>
        /// Returns the text after the last dot, or the whole path when there is none: "Points.2"
        /// gives "2".
        /// </summary>
        private static string GetFieldName(string fieldPath) {
            return fieldPath.Substring(fieldPath.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Maps each editable type to a function returning a Guid for the object it wraps; lookups
        /// use the exact runtime type. Exit points and portals are routed through
        /// GetSpriteVolumeGuid, so they must satisfy its cast to EditableSpriteVolume.
        /// </summary>
        private static void InitConvertFunctions() {
            ConvertFunctions = new System.Collections.Generic.Dictionary<System.Type, ConvertFunction>();
            ConvertFunctions.Add(typeof(EditableCollisionBlock), new ConvertFunction(GetBlockGuid));
            ConvertFunctions.Add(typeof(EditableSpawnPoint), new ConvertFunction(GetSpawnPointGuid));
            ConvertFunctions.Add(typeof(EditablePickup), new ConvertFunction(GetPickupGuid));
            ConvertFunctions.Add(typeof(EditableSpriteVolume), new ConvertFunction(GetSpriteVolumeGuid));

            ConvertFunctions.Add(typeof(EditableExitPoint), new ConvertFunction(GetSpriteVolumeGuid));
            ConvertFunctions.Add(typeof(EditablePortal), new ConvertFunction(GetSpriteVolumeGuid));
        }
                
        protected static object GetBlockGuid(EditableObject obj) {
            EditableCollisionBlock block = (EditableCollisionBlock)obj;
            return block.GetEditingGuid();
        }

        protected static object GetSpawnPointGuid(EditableObject obj) {
            EditableSpawnPoint spawnPoint = (EditableSpawnPoint)obj;
            // An editable spawn point with no underlying spawn point yields Guid.Empty instead of
            // failing.
            if (null == spawnPoint.SpawnPoint)
                return System.Guid.Empty;
            return spawnPoint.SpawnPoint.GetGuid();
        }

        protected static object GetPickupGuid(EditableObject obj) {
            EditablePickup editPickup = (EditablePickup)obj;
            // Guid.Empty stands in when no pickup is attached.
            if (null == editPickup.Pickup)
                return System.Guid.Empty;
            return editPickup.Pickup.PickupGuid;
        }

        protected static object GetSpriteVolumeGuid(EditableObject obj) {
            EditableSpriteVolume volume = (EditableSpriteVolume)obj;
            // Guid.Empty stands in when the volume has no edited object.
            if (null == volume.EditedObject)
                return System.Guid.Empty;
            return volume.EditedObject.GetGuid();
        }

        /// <summary>
        /// Builds a new DynamicArray sized to EditObjects.Count and fills it through its collection
        /// initializer from EditObjects.
        /// </summary>
        public GameWork.DynamicArray<EditableObject> GetEditObjects() {
            return new GameWork.DynamicArray<EditableObject>(EditObjects.Count) { EditObjects };
        }
            
        /// <summary>
        /// Static table shared by every form, created on the first Init.
        /// </summary>
        protected static System.Collections.Generic.Dictionary<System.Type, ConvertFunction> ConvertFunctions;
        /// <summary>
        /// The objects being edited; the first one drives layout, sub-object lookup and path
        /// resolution for write-back.
        /// </summary>
        protected GameWork.DynamicArray<EditableObject> EditObjects;
        protected string EditedSubObjectPath = "";
        protected System.Type EditedType;
        /// <summary>
        /// Filled by OnFieldEdited and read by PropagateValues; only fields whose controls appear
        /// here are written back.
        /// </summary>
        protected GameWork.DynamicArray<System.Windows.Forms.Control> EditedControls = new GameWork.DynamicArray<System.Windows.Forms.Control>();
        protected System.Windows.Forms.GroupBox MainGroupBox;
    }
}
