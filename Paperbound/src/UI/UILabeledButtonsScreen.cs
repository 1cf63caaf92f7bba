/*
 * Lays out a screen of two side-by-side item groups, labels and buttons, and sizes its margins
 * from the platform safe zone. When the screen gains focus in single-page mode, both columns are
 * measured, scaled down together if needed, and re-centred inside the border zone, with the label
 * column's top aligned to the first button. In double-page mode only the button layout is
 * recomputed. GetBorderZone feeds the left margin that bounds this layout.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.UI;

namespace Inversion2D.UI
{
	public class UILabeledButtonsScreen : UIScreen
	{
		protected UIItemGroup LabelsGroup;
		protected UIItemGroup ButtonsGroup;

		public UILabeledButtonsScreen(UIScreenArchetype arch, UserInterface owner)
			: base(arch, owner)
		{
		}

		public override void PostGainedFocus()
		{
			base.PostGainedFocus();

			if (LibraryScene.BookPage.bRenderingDoublePages == false)
			{
				TransformColumnsForBestUseOfScreenSpace();
			}
			else
			{
				ComputeButtonLocations();
			}
		}

		/// <summary>
		/// Worked example with left margin 0.1 (screen 0.1 to 0.9), labelLeftX 0.3, buttonRightX
		/// 0.5, label width 0.3, button width 0.4: columnGap 0.1, growFactor (0.8-0.2)/0.7 ≈ 0.857,
		/// midpoint ≈ 0.457, labelRightX = 0.1 and buttonLeftX = 0.9. The columns fill the margins
		/// exactly.
		/// </summary>
		protected void TransformColumnsForBestUseOfScreenSpace()
		{
			float safeZone = GetBorderZone().X;
			float leftScreenX = safeZone;
			float rightScreenX = 1.0f - safeZone;
			LabelsGroup.ForcedShrinkFactor = 0.999f;
			ButtonsGroup.ForcedShrinkFactor = 0.999f;
			ButtonsGroup.RefreshPosition();

			float yTop = ButtonsGroup.GetItem(0).GetPosition().Y;
			LabelsGroup.SetPosition(new Vector2(LabelsGroup.GetPosition().X, yTop));
			LabelsGroup.RefreshPosition();

			float labelLeftX = LabelsGroup.GetPosition().X;
			float buttonRightX = ButtonsGroup.GetPosition().X;
			float columnGap = (buttonRightX - labelLeftX) * 0.5f;
			float labelWidth = LabelsGroup.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).X;
			float buttonsWidth = ButtonsGroup.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).X;
			float growFactor = (rightScreenX - leftScreenX - columnGap * 2) / (labelWidth + buttonsWidth);
			// Capping at 1 means columns only ever shrink to fit. They never grow past their
			// measured size.
			growFactor = Math.Min(growFactor, 1);

			float bonusGrowMidpoint = (leftScreenX + rightScreenX + (labelWidth - buttonsWidth) * growFactor) * 0.5f;
			float labelRightX = bonusGrowMidpoint - columnGap - labelWidth * growFactor;
			float buttonLeftX = bonusGrowMidpoint + columnGap + buttonsWidth * growFactor;
			GameWork.Logger.Assert(labelRightX - leftScreenX > -0.01f, "Error transforming GameLogicOptionsScreen text", false);
			GameWork.Logger.Assert(buttonLeftX - rightScreenX < 0.01f, "Error transforming GameLogicOptionsScreen text", false);
			// The factor is applied on top of each group's current shrink, measured after forcing
			// 0.999 above.
			LabelsGroup.ForcedShrinkFactor = growFactor * LabelsGroup.CurrentShrinkFactor;
			ButtonsGroup.ForcedShrinkFactor = growFactor * ButtonsGroup.CurrentShrinkFactor;

			ButtonsGroup.SetPosition(new Vector2(bonusGrowMidpoint + columnGap, yTop));

			// Moving the button group can shift its first item, so the top is re-read before
			// placing the labels.
			yTop = ButtonsGroup.GetItem(0).GetPosition().Y;
			LabelsGroup.SetPosition(new Vector2(bonusGrowMidpoint - columnGap, yTop));

			ComputeButtonLocations();
		}

		public override Vector4 GetBorderZone()
		{
			var InversionOwner = (InversionUserInterface)Owner;
			float leftRightSafeZoneIncreased = 0.0f;
			float topSafeZoneIncreased = 0.0f;
			float bottomSafeZoneIncreased = 0.0f;
			// Margins are 0.06 wide plus the safe-zone ratio times 0.8 (screen-sized rendering),
			// 1.0 (game active) or 0. With ratio 0.05 and an active game: 0.11 left and right,
			// 0.085 top and bottom.
			if (LibraryScene.BookPage.bRenderingToScreenDimensions == true)
			{
				leftRightSafeZoneIncreased = 0.8f;
				topSafeZoneIncreased = 0.8f;
				bottomSafeZoneIncreased = 0.8f;
			}
			else if (InversionOwner.bGameActive)
			{
				leftRightSafeZoneIncreased = 1.0f;
				topSafeZoneIncreased = 1.0f;
				bottomSafeZoneIncreased = 1.0f;
			}

			float safeRatio = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
			float borderBottom = InversionOwner.bGameActive ? 0.035f : 0.08f;
			return new Vector4(0.06f + safeRatio * leftRightSafeZoneIncreased, borderBottom + safeRatio * topSafeZoneIncreased,
				0.06f + safeRatio * leftRightSafeZoneIncreased, borderBottom + safeRatio * bottomSafeZoneIncreased);
		}
	}
}
