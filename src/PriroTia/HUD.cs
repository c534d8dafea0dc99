/*
 * Runs the in-game overlay as shared static state. Each frame, Update advances the timers, the
 * screen dimmer and the level-up sequence. Draw then paints, in layer order, the inventory bar,
 * clock, XP bar, health tank, dimmer, status text, buttons and bubble-burst frame. The pause
 * buttons, the give-up button and three item bubbles live in one keyed Elements table that both
 * methods walk. A level-up goes from ShowLevelUp, to a bubble callback into FinishLevelUp, to
 * Update granting the chosen item when UpgradeTimeout runs out; viewer effects are paused and
 * resumed through Manager.Connector around these screens.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PriroTia.Items;
using PriroTia.Menus;
using MonoGame.Extended;

namespace PriroTia
{
    /// <summary>
    /// Holds only static members, so there is one overlay for the whole game and callers reach it
    /// without an instance.
    /// </summary>
    public class HUD
    {
        /// <summary>
        /// Opacity of the black full-window overlay that Draw paints each frame; Update moves it
        /// toward ToDimmerAlpha gradually instead of jumping.
        /// </summary>
        public static float DimmerAlpha = 0.0f;
        /// <summary>
        /// Target opacity for the overlay, set through SetDimmer and clamped to 0..1 at each Update
        /// step.
        /// </summary>
        public static float ToDimmerAlpha = 0.0f;
        /// <summary>
        /// Multiplied by elapsed seconds to form the Lerp factor, so higher values fade faster;
        /// rate 5 at a 1/60 s frame closes about 8% of the remaining gap per frame.
        /// </summary>
        public static float DimmerRate = 1.0f;
        /// <summary>
        /// Per-second Lerp factor for bubble motion and scale; at a 1/60 s frame a bubble covers
        /// 6.25% of its remaining distance each frame.
        /// </summary>
        public static readonly float BubbleSpeed = 3.75f;
        /// <summary>
        /// Seconds between a bubble being chosen and the item being granted; it only counts down
        /// while Finished is true, and ShowLevelUp resets it to 0.75.
        /// </summary>
        public static float UpgradeTimeout = 0.75f;
        /// <summary>
        /// Set by FinishLevelUp once a choice is made; while true, Update blanks the chosen bubble
        /// and pushes the others away.
        /// </summary>
        public static bool Finished = false;
        /// <summary>
        /// ID of the chosen item, or empty while nothing is chosen; a non-empty value makes
        /// FinishLevelUp ignore later choices.
        /// </summary>
        public static string Selected = "";
        /// <summary>
        /// Drives the bubble-burst frames; Update adds 25 per second after a choice, so the index
        /// reaches 6 after about 0.24 s and then stops advancing.
        /// </summary>
        public static float BubbleAnimTimer = 0f;
        /// <summary>
        /// Seconds shown on the death screen after the first death; Update counts it down only
        /// while dead with Manager.FirstDeath false, and stops once it is at or below zero.
        /// </summary>
        public static float ReviveTimer = 30f;
        /// <summary>
        /// Frame 0..6 from the timer's whole part modulo 7, e.g. a timer of 3.9 gives frame 3;
        /// frames 0..5 are drawn and 6 means the burst is over.
        /// </summary>
        public static int BubbleAnimIndex { get { return (int)Math.Floor(BubbleAnimTimer % 7); } }
        /// <summary>
        /// Every button the HUD updates and draws, by key; the bubbles sit at -380, 0 and +380 from
        /// screen centre, and their keys are built from a slot index as item_ plus 0..2, so those
        /// names must match the loops in Update, Draw and ShowLevelUp.
        /// </summary>
        public static readonly Dictionary<string, Element> Elements = new()
        {
            { "resume", new Button(Graphics.GetTexture("button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 575f), Graphics.FontCache["pixel"], "Resume", 0.75f, new Vector2(0.75f, 0.55f), default, false)
            .SetCallback((button) =>
                {
                    // Resume reverses ShowPaused: effects resume, the dimmer fades out and both
                    // pause buttons hide.
                    UnShowPaused();
                }
            ) }
            ,
            { "quit", new Button(Graphics.GetTexture("button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 725f), Graphics.FontCache["pixel"], "Quit", 0.75f, new Vector2(0.75f, 0.55f), default, false)
            .SetCallback((button) =>
                {
                    // Both the current and target alpha go to zero so the overlay vanishes at once
                    // instead of fading over the menu.
                    DimmerAlpha = 0f;
                    ToDimmerAlpha = 0f;
                    // UnShowPaused also resumes viewer effects and hides both pause buttons before
                    // the level is unloaded.
                    UnShowPaused();
                    Manager.UnloadLevel();
                    // Quit is allowed while dead, so the death screen is cleared as Give Up does.
                    Elements["giveUp"].Visible = false;
                    // Dead and InGame are cleared before Menu is set, so the death text in Draw
                    // and the revive countdown in Update stop under the menu.
                    Manager.UnsetState(GameState.Dead);
                    Manager.UnsetState(GameState.InGame);
                    Manager.SetState(GameState.Menu);
                    Audio.PlaySong(Audio.SongCache["menu"], 1f, true);
                }
            ) }
            ,
            { "giveUp", new Button(Graphics.GetTexture("button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 540f), Graphics.FontCache["pixel"], "Give Up", 0.75f, new Vector2(0.75f, 0.55f), default, false)
            .SetCallback((button) =>
                {
                    DimmerAlpha = 0f;
                    ToDimmerAlpha = 0f;
                    button.Visible = false;
                    // The death paused every timed effect; they run on to their end as after Quit.
                    Manager.Connector.ResumeEffects();
                    // The level is unloaded after the effects resume, the same order Quit follows
                    // through UnShowPaused.
                    Manager.UnloadLevel();
                    Manager.UnsetState(GameState.Dead);
                    Manager.UnsetState(GameState.InGame);
                    Manager.SetState(GameState.Menu);
                    Audio.PlaySong(Audio.SongCache["menu"], 1f, true);
                }
            ) }
            ,
            { "item_0", new Button(Graphics.GetTexture("bubble"), new Vector2(Graphics.BaseResolution.Width / 2f - 380f, -32f), Graphics.FontCache["pixel"], "", 0.75f, default, default, false)
            .SetAdditionalPreDraw((spriteBatch, button) =>
                {
                    // Draws the offered item's 128x128 icon centred on the bubble's position at
                    // scale 1, whatever the hover state.
                    Graphics.Draw(spriteBatch, Manager.NextItems[0].Icon, button.Rect.Position, new Rectangle(0, 0, 128, 128), 0f,  new Vector2(128, 128) / 2f, Vector2.One, SpriteEffects.None, Color.White, 0f);
                    Vector2 position = button.Rect.Position;
                    // The name sits 160 units above the bubble centre and grows with the button's
                    // text scale.
                    position.Y -= 160f;
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], Manager.NextItems[0].Name, position, Color.White, 0f, Graphics.Justify.Center, button.Scale, SpriteEffects.None, 0f);
                    // Maps text scale 0.75..0.85 to description opacity 0..1, so the description
                    // only appears on hover; scale 0.8 gives alpha 0.5 and anything past 0.85 is
                    // fully opaque.
                    float descriptionAlpha = MathHelper.Clamp((button.Scale - 0.75f) / (0.85f - 0.75f), 0f, 1f);
                    Item owned = Manager.Player.FindItem(Manager.NextItems[0].ID);
                    // Net offset from the centre is +160, putting the description below the bubble
                    // as a mirror of the name above.
                    position.Y += 320f;
                    // An owned item shows the description at its current Level index, otherwise
                    // entry 0; Descriptions must hold an entry at that index or the lookup throws.
                    string txt = owned != null ? Manager.NextItems[0].Descriptions[owned.Level] : Manager.NextItems[0].Descriptions[0];
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], txt, position, new Color(1f, 1f, 1f, descriptionAlpha), 0f, Graphics.Justify.Center, 0.55f * button.Scale, SpriteEffects.None, 0f);
                }
            )
            .SetAdditionalUpdate((gameTime, button) =>
                {
                    // Pressing 1 picks this bubble through the same callback as a click, whether
                    // or not it is hovered.
                    if (Input.KeyPressed(Keys.D1)) button.Callback?.Invoke(button);
                    // Bubbles start above the screen and ease toward y 575 each frame, so they
                    // drop in and slow as they arrive.
                    button.Rect.Y = MathHelper.Lerp(button.Rect.Y, 575f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    // Hover grows the bubble texture to 0.85 and the text to 0.95; leaving eases
                    // both back to 0.75, which also fades the description out.
                    if (button.Hovered)
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.85f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.95f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                    else
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.75f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.75f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                }
            )
            .SetCallback((button) => { Audio.PlaySFX(Audio.SoundEffectCache["bubble_pop"]); FinishLevelUp(Manager.NextItems[0].ID); }) }
            ,
            { "item_1", new Button(Graphics.GetTexture("bubble"), new Vector2(Graphics.BaseResolution.Width / 2f + 0f, -32f), Graphics.FontCache["pixel"], "", 0.75f, default, default, false)
            .SetAdditionalPreDraw((spriteBatch, button) =>
                {
                    // Same layout as the first bubble, for offered slot 1.
                    Graphics.Draw(spriteBatch, Manager.NextItems[1].Icon, button.Rect.Position, new Rectangle(0, 0, 128, 128), 0f,  new Vector2(128, 128) / 2f, Vector2.One, SpriteEffects.None, Color.White, 0f);
                    Vector2 position = button.Rect.Position;
                    position.Y -= 160f;
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], Manager.NextItems[1].Name, position, Color.White, 0f, Graphics.Justify.Center, button.Scale, SpriteEffects.None, 0f);
                    float descriptionAlpha = MathHelper.Clamp((button.Scale - 0.75f) / (0.85f - 0.75f), 0f, 1f);
                    Item owned = Manager.Player.FindItem(Manager.NextItems[1].ID);
                    position.Y += 320f;
                    string txt = owned != null ? Manager.NextItems[1].Descriptions[owned.Level] : Manager.NextItems[1].Descriptions[0];
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], txt, position, new Color(1f, 1f, 1f, descriptionAlpha), 0f, Graphics.Justify.Center, 0.55f * button.Scale, SpriteEffects.None, 0f);
                }
            )
            .SetAdditionalUpdate((gameTime, button) =>
                {
                    // Key 2 selects this bubble, with the same drop and hover easing as the first.
                    if (Input.KeyPressed(Keys.D2)) button.Callback?.Invoke(button);
                    button.Rect.Y = MathHelper.Lerp(button.Rect.Y, 575f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    if (button.Hovered)
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.85f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.95f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                    else
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.75f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.75f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                }
            )
            .SetCallback((button) => { Audio.PlaySFX(Audio.SoundEffectCache["bubble_pop"]); FinishLevelUp(Manager.NextItems[1].ID); }) }
            ,
            { "item_2", new Button(Graphics.GetTexture("bubble"), new Vector2(Graphics.BaseResolution.Width / 2f + 380f, -32f), Graphics.FontCache["pixel"], "", 0.75f, default, default, false)
            .SetAdditionalPreDraw((spriteBatch , button) =>
                {
                    // Same layout as the first bubble, for offered slot 2.
                    Graphics.Draw(spriteBatch, Manager.NextItems[2].Icon, button.Rect.Position, new Rectangle(0, 0, 128, 128), 0f,  new Vector2(128, 128) / 2f, Vector2.One, SpriteEffects.None, Color.White, 0f);
                    Vector2 position = button.Rect.Position;
                    position.Y -= 160f;
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], Manager.NextItems[2].Name, position, Color.White, 0f, Graphics.Justify.Center, button.Scale, SpriteEffects.None, 0f);
                    float descriptionAlpha = MathHelper.Clamp((button.Scale - 0.75f) / (0.85f - 0.75f), 0f, 1f);
                    Item owned = Manager.Player.FindItem(Manager.NextItems[2].ID);
                    position.Y += 320f;
                    string txt = owned != null ? Manager.NextItems[2].Descriptions[owned.Level] : Manager.NextItems[2].Descriptions[0];
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], txt, position , new Color(1f, 1f, 1f, descriptionAlpha), 0f, Graphics.Justify.Center, 0.55f * button.Scale, SpriteEffects.None, 0f);
                }
            )
            .SetAdditionalUpdate((gameTime, button) =>
                {
                    // Key 3 selects this bubble, with the same drop and hover easing as the first.
                    if (Input.KeyPressed(Keys.D3)) button.Callback?.Invoke(button);
                    button.Rect.Y = MathHelper.Lerp(button.Rect.Y, 575f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    if (button.Hovered)
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.85f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.95f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                    else
                    {
                        button.TextureScale = Vector2.Lerp(button.TextureScale, new Vector2(0.75f), BubbleSpeed * gameTime.GetElapsedSeconds());
                        button.Scale = MathHelper.Lerp(button.Scale, 0.75f, BubbleSpeed * gameTime.GetElapsedSeconds());
                    }
                }
            )
            .SetCallback((button) => { Audio.PlaySFX(Audio.SoundEffectCache["bubble_pop"]); FinishLevelUp(Manager.NextItems[2].ID); }) }
        };
        /// <summary>
        /// Counts down by elapsed seconds in Update while it is positive.
        /// </summary>
        public static float XPTimer = 0f;
        /// <summary>
        /// Must run once per frame before Draw; it ticks every element, the dimmer fade, the
        /// level-up sequence and the revive countdown by the frame's elapsed seconds.
        /// </summary>
        public static void Update(GameTime gameTime)
        {
            // Each element is updated in turn, so the bubbles' number-key checks and easing run
            // from here.
            foreach (var kvp in Elements)
            {
                kvp.Value.Update(gameTime);
            }

            if (XPTimer > 0.0f)
                XPTimer -= gameTime.GetElapsedSeconds();

            // Clamping the target keeps the overlay alpha within 0..1 whatever SetDimmer was
            // given; SetDimmer(1.4f) still fades only to 1.
            if (ToDimmerAlpha <= 0.0f) ToDimmerAlpha = 0.0f;
            else if (ToDimmerAlpha >= 1.0f) ToDimmerAlpha = 1.0f;
            // Frame-rate dependent easing: with target 0.85, rate 3 and a 1/60 s frame, alpha goes
            // from 0 to 0.0425 on the first step.
            DimmerAlpha = MathHelper.Lerp(DimmerAlpha, ToDimmerAlpha, DimmerRate * gameTime.GetElapsedSeconds());

            if (Manager.HasState(GameState.LevelUp))
            {
                // After a choice, the selected bubble swaps to the blank texture so the burst
                // drawn in Draw takes its place, and the other bubbles rise toward y -1024, off
                // screen.
                if (Finished)
                {
                    UpgradeTimeout -= gameTime.GetElapsedSeconds();
                    // Stops at frame 6, which Draw treats as the end of the burst.
                    if (BubbleAnimIndex < 6)
                    {
                        BubbleAnimTimer += 25f * gameTime.GetElapsedSeconds();
                    }

                    for (var i = 0; i < 3; i++)
                    {
                        Element element = Elements["item_" + i];
                        if (Manager.NextItems[i].ID == Selected)
                        {
                            (element as Button).Texture = Graphics.GetTexture("null");
                        }
                        else
                        {
                            element.Rect.Y = MathHelper.Lerp(element.Rect.Y, -1024f, BubbleSpeed * gameTime.GetElapsedSeconds());
                        }
                    }
                   
                }
                // UpgradeTimeout only drops inside the branch above, so this fires 0.75 s after a
                // choice; a level-up with no choice never reaches it.
                if (UpgradeTimeout <= 0.0f)
                {
                    // Fades the overlay out fast at rate 7, hides all three bubbles, grants the
                    // item and leaves the LevelUp state so this branch stops running.
                    SetDimmer(0.0f, 7);
                    for (var i = 0; i < 3; i++)
                    {
                        Elements["item_" + i].Visible = false;
                    }
                    // The empty check keeps AddItem from being called with no ID.
                    if (!String.IsNullOrEmpty(Selected))
                    {
                        Manager.Player.AddItem(Selected);
                    }

                    Manager.UnsetState(GameState.LevelUp);
                }
            }

            if (Manager.HasState(GameState.Dead))
            {
                // The first death waits for a Revive effect with no countdown; later deaths tick
                // ReviveTimer toward zero for the on-screen count.
                if (!Manager.FirstDeath)
                {
                    if (ReviveTimer > 0.0f) ReviveTimer -= gameTime.GetElapsedSeconds();
                }
            }

        }
        /// <summary>
        /// Paints the HUD in separate Begin/End batches so each layer can use its own blend state
        /// and shader; later batches cover earlier ones, putting the dimmer over the bars and the
        /// buttons and burst over the dimmer.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch)
        {
            float iconScale = 0.5f;
            int iconWidth = 128;
            float offset = 0.10f;
            // Spacing between slot centres: 128 × 0.6 + 16 = 92.8 base units.
            float inventorySlotOffset = (iconWidth * (iconScale + offset)) + 16f;

            // Each layer is drawn only when Begin returns true, and End is only called inside that
            // block.
            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true))
            {
                // A null inventory still draws the empty slots; only the icons are skipped.
                bool hasInventory = Manager.Player.Inventory != null;

                // The first slot centre sits half of five 76.8-unit slot widths, 192 units, left
                // of screen centre, with the 16-unit gaps left out of that sum.
                Vector2 slotPosition = new Vector2(Graphics.BaseResolution.Width / 2f - (((iconWidth * (iconScale + offset)) * 5) / 2), Graphics.BaseResolution.Height - 64);

                // Draws MaxInventory slots; a slot gets an icon only when the inventory has an
                // item at that index.
                for (var i = 0; i < Manager.Player.MaxInventory; i++)
                {
                    Graphics.Draw(spriteBatch, Graphics.GetTexture("inventory_slot"), slotPosition, new Rectangle(0, 0, iconWidth, iconWidth), 0f, new Vector2(iconWidth / 2f, iconWidth / 2f), new Vector2(iconScale + offset), SpriteEffects.None, Color.White, 0f);

                    if (hasInventory && Manager.Player.Inventory.Count - 1 >= i)
                    {
                        if (Manager.Player.Inventory[i].Type == ItemType.Weapon)
                        {
                            Weapon wp = (Manager.Player.Inventory[i] as Weapon);
                            if (!wp.Automatic)
                            {
                                // Fraction of cooldown left; Cooldown 0.5 of a 2.0 reset gives
                                // 0.25, so the black copy of the slot covers its top 32 of 128
                                // rows.
                                float cd = MathF.Abs(wp.Cooldown / wp.CooldownReset);
                                Graphics.Draw(spriteBatch, Graphics.GetTexture("inventory_slot"), slotPosition, new Rectangle(0, 0, iconWidth, (int)Math.Floor(iconWidth * cd)), 0f, new Vector2(iconWidth / 2f, iconWidth / 2f), new Vector2(iconScale + offset), SpriteEffects.None, Color.Black, 0f);
                            }
                        }

                            // The icon is drawn last at 0.5, smaller than the 0.6 slot, so the
                            // slot rim shows around it.
                            Graphics.Draw(spriteBatch, Manager.Player.Inventory[i].Icon, slotPosition, new Rectangle(0, 0, iconWidth, iconWidth), 0f, new Vector2(iconWidth / 2f, iconWidth / 2f), new Vector2(iconScale), SpriteEffects.None, Color.White, 0f);
                    }
                    slotPosition.X += inventorySlotOffset;
                }
                // Manager.Ticks divided by 1000 and floored gives whole seconds for the clock;
                // 125400 becomes 125, shown as 02:05.
                Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel_digi"], ToTimeFormat((int)Math.Floor(Manager.Ticks / 1000d)) ?? "", new Vector2(Graphics.BaseResolution.Width - 256f, Graphics.BaseResolution.Height - 128f), new Vector3(77f, 201f, 77f).ToColor(), 0f, Graphics.Justify.Center, 0.75f, SpriteEffects.None, 0f);

                Graphics.End(spriteBatch);
            }

            // Draw our XP Bar
            iconScale = 0.25f;
            // The frame texture is also the TextureSampler for the masked passes, and its
            // quarter-scale width centres all three XP passes, 180 units above the bottom.
            Texture2D xpBar = Graphics.GetTexture("xpbar");
            Vector2 xpPos = new Vector2(Graphics.BaseResolution.Width / 2f - ((xpBar.Width * iconScale)) / 2, Graphics.BaseResolution.Height - 180);

            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true, blendState: BlendState.NonPremultiplied, shader: Graphics.ShaderCache["sprite_mask"]))
            {
                // The mask parameters are set after Begin for each masked batch, so the back and
                // fill passes both use xpbar_mask.
                Graphics.ShaderCache["sprite_mask"].Parameters["TextureSampler"].SetValue(xpBar);
                Graphics.ShaderCache["sprite_mask"].Parameters["MaskSampler"].SetValue(Graphics.GetTexture("xpbar_mask"));

                var tex = Graphics.GetTexture("xp_back");
                // The source starts 28 pixels into the texture and is drawn 7 units right of the
                // frame.
                Rectangle rect = new Rectangle(28, 0, tex.Width - 27, tex.Height);
  
                Graphics.Draw(spriteBatch, tex, new Vector2(xpPos.X + 7, xpPos.Y), rect, 0, Vector2.Zero, new Vector2(iconScale), SpriteEffects.None, Color.White, 0);

                Graphics.End(spriteBatch);
            }

            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true, blendState: BlendState.NonPremultiplied, shader: Graphics.ShaderCache["sprite_mask"]))
            {
                Graphics.ShaderCache["sprite_mask"].Parameters["TextureSampler"].SetValue(xpBar);
                Graphics.ShaderCache["sprite_mask"].Parameters["MaskSampler"].SetValue(Graphics.GetTexture("xpbar_mask"));

                var tex = Graphics.GetTexture("xp");
                Rectangle rect = new Rectangle(28, 0, tex.Width - 27, tex.Height);

                // During a level-up the fill is drawn full; otherwise it shows progress within the
                // current level, e.g. width 400, XP 150, previous 100, needed 200 gives ceil(400 ×
                // 0.5) = 200 pixels.
                if (Manager.HasState(GameState.LevelUp))
                    rect.Width = tex.Width - 27; // Little workaround for leveled up/not leveled up.
                else
                    rect.Width = (int)MathF.Ceiling((tex.Width - 27) * ((float)Manager.Player.XP - Manager.Player.PrevNeededXP) / ((float)Manager.Player.NeededXP - Manager.Player.PrevNeededXP));

                Graphics.Draw(spriteBatch, tex, new Vector2(xpPos.X + 7, xpPos.Y), rect, 0, Vector2.Zero, new Vector2(iconScale), SpriteEffects.None, Color.White, 0);

                Graphics.End(spriteBatch);
            }

            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true, blendState: BlendState.NonPremultiplied))
            {
                // The unmasked frame goes on top of both masked passes.
                Graphics.Draw(spriteBatch, xpBar, xpPos, new Rectangle(0, 0, xpBar.Width, xpBar.Height), 0f, Vector2.Zero, new Vector2(iconScale), SpriteEffects.None, Color.White, 0f);
                Graphics.End(spriteBatch);
            }

            // Health fraction that crops the fill; 1 shows all 378 rows of the health texture.
            float percent = Manager.Player.Health/Manager.Player.MaxHealth;

            iconScale = 0.75f;
            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true, shader: Graphics.ShaderCache["sprite_mask"]))
            {
                Graphics.ShaderCache["sprite_mask"].Parameters["TextureSampler"].SetValue(Graphics.GetTexture("health"));
                Graphics.ShaderCache["sprite_mask"].Parameters["MaskSampler"].SetValue(Graphics.GetTexture("health_mask"));
                // The source keeps the top 378 × percent rows, and y moves down by the same scaled
                // height so the fill's bottom stays 32 units above the screen edge; at 0.5, 189
                // rows are drawn, starting 141.75 + 32 units above the bottom.
                Graphics.Draw(spriteBatch, Graphics.GetTexture("health"), new Vector2(64f, Graphics.BaseResolution.Height - ((378f * percent) * iconScale) - 32f), new Rectangle(0, 0, 191, (int)Math.Floor(378f * percent)), 0f, Vector2.Zero, new Vector2(iconScale), SpriteEffects.FlipHorizontally, Color.White, 0);
                Graphics.End(spriteBatch);
            }

            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true))
            {
                // The 428-row tank is drawn after the fill, with the same bottom edge and
                // horizontal flip, so it frames the liquid.
                Graphics.Draw(spriteBatch, Graphics.GetTexture("health_tank"), new Vector2(64f, Graphics.BaseResolution.Height - (428f * iconScale) - 32f), new Rectangle(0, 0, 191, 428), 0f, Vector2.Zero, new Vector2(iconScale), SpriteEffects.FlipHorizontally, Color.White, 0f);
                Graphics.End(spriteBatch);
            }

            if (Graphics.Begin(spriteBatch, scaled: false, smooth: true))
            {
                // Covers the real window resolution rather than the base resolution, with scaling
                // off, so the black overlay fills the whole window.
                Graphics.Draw(spriteBatch, Graphics.GetTexture("null"), Vector2.Zero, new Rectangle(0, 0, (int)Graphics.Resolution.Width, (int)Graphics.Resolution.Height), 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, new Color(0f, 0f, 0f, DimmerAlpha), 0f);
                Graphics.End(spriteBatch);
            }

            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true))
            {
                // Only one headline shows: level-up wins over pause, pause over the first-effect
                // prompt, and that prompt over death.
                if (Manager.HasState(GameState.LevelUp))
                {
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Level Up!", new Vector2(Graphics.BaseResolution.Width / 2f, 160), Color.White, 0f, Graphics.Justify.Center, 1.25f);
                }
                else if (Manager.HasState(GameState.Paused))
                {
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Game Paused", new Vector2(Graphics.BaseResolution.Width / 2f, 160), Color.White, 0f, Graphics.Justify.Center, 1.75f);
                }
                else if (Manager.HasState(GameState.FirstEffect))
                {
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "It's about time for some chaos.", new Vector2(Graphics.BaseResolution.Width / 2f, 340), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Send in a few effects", new Vector2(Graphics.BaseResolution.Width / 2f, 540), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "from the PriroTia launcher!", new Vector2(Graphics.BaseResolution.Width / 2f, 590), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                }
                else if (Manager.HasState(GameState.Dead))
                {
                    Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "R.I.P.", new Vector2(Graphics.BaseResolution.Width / 2f, 160), new Color(128, 23, 23), 0f, Graphics.Justify.Center, 1.75f);
                    // The first death asks for a Revive effect; later ones show the countdown
                    // rounded up, so 0.2 s left still reads 1.
                    if (Manager.FirstDeath)
                    {
                        Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Oh no! Looks like you died.", new Vector2(Graphics.BaseResolution.Width / 2f, 340), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                        Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Go ahead and send the Revive effect", new Vector2(Graphics.BaseResolution.Width / 2f, 540), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                        Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "from the PriroTia launcher!", new Vector2(Graphics.BaseResolution.Width / 2f, 590), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                    }
                    else
                    {
                        Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], "Wait for a generous viewer to revive you, or...", new Vector2(Graphics.BaseResolution.Width / 2f, 340), Color.White, 0f, Graphics.Justify.Center, 0.75f);
                        Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"], $"{(int)MathF.Ceiling(ReviveTimer)}", new Vector2(Graphics.BaseResolution.Width / 2f, 725), Color.White, 0f, Graphics.Justify.Center, 1.25f);
                    }
                }
                Graphics.End(spriteBatch);
            }

            // Buttons are drawn after the dimmer so the pause, give-up and item buttons stay
            // bright above it.
            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true, blendState: BlendState.NonPremultiplied))
            {
                foreach (KeyValuePair<string, Element> element in Elements)
                {
                    element.Value.Draw(spriteBatch);
                }
                Graphics.End(spriteBatch);
            }
            if (Graphics.Begin(spriteBatch, scaled: true, smooth: true))
            {
                // The burst plays over the chosen bubble, whose own texture Update has already
                // swapped for the blank one.
                if (Manager.HasState(GameState.LevelUp) && Finished)
                {
                    if (BubbleAnimIndex < 6)
                    {
                        for (var i = 0; i < 3; i++)
                        {
                            Element element = Elements["item_" + i];
                            if (Manager.NextItems[i].ID == Selected)
                            {
                                Texture2D bubbleBurstTex = Graphics.GetTexture("bubble_pop");
                                // Frames lie in a strip 256 pixels apart; each is cut as a square
                                // the size of the texture's height and centred on the bubble.
                                Graphics.Draw(spriteBatch, bubbleBurstTex, element.Rect.Position, new Rectangle(256 * BubbleAnimIndex, 0, bubbleBurstTex.Height, bubbleBurstTex.Height), 0f, new Vector2(bubbleBurstTex.Height, bubbleBurstTex.Height) / 2f, Vector2.One, SpriteEffects.None, Color.White, 0f);
                            }
                        }
                    }
                }
                Graphics.End(spriteBatch);
            }
        }
        /// <summary>
        /// Starts the three-bubble choice; GameState.LevelUp is not set here, but Update's bubble
        /// sequence only runs while it is.
        /// </summary>
        public static void ShowLevelUp()
        {
            // Viewer effects are held while the player chooses; FinishLevelUp resumes them, or the
            // end below when nothing is offered.
            Manager.Connector.PauseEffects();
            // Resetting these four fields starts each level-up with no choice, no burst and a
            // fresh 0.75 s timeout.
            BubbleAnimTimer = 0f;
            Selected = "";
            Finished = false;
            UpgradeTimeout = 0.75f;
            // Dims the game to 0.85 at rate 3 while the bubbles are up.
            SetDimmer(0.85f, 3f);
            bool doContinue = true;
            for (int i = 0; i < 3; i++)
            {
                // Slots whose ID is the string null stay hidden; every other slot gets a random
                // start height between -1024 and -32, so the bubbles drop in staggered, and gets
                // the bubble texture back after an earlier pop blanked it.
                if (Manager.NextItems[i].ID != "null")
                {
                    Elements["item_" + i].Rect.Y = Manager.Random.NextSingle(-1024f, -32f);
                    Elements["item_" + i].Visible = true;
                    (Elements["item_" + i] as Button).Texture = Graphics.GetTexture("bubble");
                    doContinue = false;
                }
            }

            // With nothing on offer the level-up ends at once, undoing the pause and dimming
            // started above.
            if (doContinue)
            {
                Manager.Connector.ResumeEffects();
                SetDimmer(0.0f, 7);
                Manager.UnsetState(GameState.LevelUp);
            }
        }
        /// <summary>
        /// Called by a bubble's click or number key with that slot's item ID.
        /// </summary>
        public static void FinishLevelUp(string id)
        {
            // Effects resume on every call, including a second choice that the guard below
            // ignores.
            Manager.Connector.ResumeEffects();

            // First choice wins: later calls keep the original Selected, so the item granted and
            // the burst shown stay the same.
            if (!String.IsNullOrEmpty(Selected)) return;
            Selected = id;
            Finished = true;
        }
        /// <summary>
        /// Holds viewer effects, dims to 0.75 at rate 5 and shows the two pause buttons;
        /// UnShowPaused undoes each step.
        /// </summary>
        public static void ShowPaused()
        {
            Manager.Connector.PauseEffects();
            SetDimmer(0.75f, 5f);
            Manager.SetState(GameState.Paused);
            Elements["resume"].Visible = true;
            Elements["quit"].Visible = true;
        }
        public static void UnShowPaused()
        {
            Manager.Connector.ResumeEffects();
            SetDimmer(0.0f, 5f);
            Manager.UnsetState(GameState.Paused);
            Elements["resume"].Visible = false;
            Elements["quit"].Visible = false;
        }
        /// <summary>
        /// Only sets the target and speed; Update does the fading and clamps the target.
        /// </summary>
        public static void SetDimmer(float dim, float rate = 1f)
        {
            ToDimmerAlpha = dim;
            DimmerRate = rate;
        }
        /// <summary>
        /// Turns whole seconds into mm:ss with two-digit padding; minutes are not wrapped at 60, so
        /// 3725 gives 62:05.
        /// </summary>
        public static string ToTimeFormat(int t)
        {
            int m = t / 60;
            int s = t % 60;
            return $"{m:D2}:{s:D2}";
        }
    }
}
