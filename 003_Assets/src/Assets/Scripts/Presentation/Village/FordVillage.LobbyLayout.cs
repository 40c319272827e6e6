using UnityEngine;

namespace Actor.Presentation
{
    // Members the other parts of the village use that none of them declares.
    public sealed partial class FordVillage : MonoBehaviour
    {
        // The six trades, in the order of Professions and of the work-bench sheet.
        const int LampTrade = 0, BakeTrade = 1, HealTrade = 2, MillTrade = 3, HuntTrade = 4, BridgeTrade = 5;

        // A guest's keys as the authority's commands (NetReceiveCommand, NetAction): the same key does online what it does
        // alone: F3 the watch, Tab the next trade, Z picks up, X uses the item on the focus, R rescues, Space works (a rune,
        // a lunge), T changes shape, F the torch.
        static class NetInput
        {
            public const byte ToggleFlat = 1, MarketAction = 14, EmoteAppearance = 5, AttackTarget = 6,
                TankControl = 8, LeapForm = 7, TransferBatForm = 9, CarryPartner = 10;
        }

        // Moves a timer that was running when the council began on by the time the council held the village.
        void Ahead(ref float timer)
        {
            // Only a timer due after the council began is pushed back, by the time the council has
            // lasted so far. Example: council began at 100, now 130, timer 110 becomes 140. Max
            // keeps a clock reset from pulling it earlier.
            if (timer > councilBeganAt) timer += Mathf.Max(0f, Time.timeSinceLevelLoad - councilBeganAt);
        }

        // A piece that comes and goes (prints, snares, bolts, altars, companions): drawn at its depth, not registered as scenery.
        SpriteRenderer Place(string title, Sprite sprite, Vector2 pixel) => Place(title, sprite, pixel, ViewDepth(pixel), false);

        void RefreshFocus() => RefreshFocus(false);

        void UpdateDaylight(float delta, float animationTime) => UpdateDaylight(delta, animationTime, false, false);

        // The other half of the lobby page's layout: the desktop rows and columns and the touch form and list.
        readonly partial struct LobbyLayout
        {
            const float ColWidth = 256f;
            float Width => p.width - 24f;
            /// <summary>
            /// Width already removes 12 px on each side, so a slice runs from that margin, minus
            /// the left and right cuts, as a 21 px row.
            /// </summary>
            Rect Slice(float y, float left, float right) => new Rect(p.x + 12f + left, p.y + y, Width - left - right, 21f);
            Rect Form(float y, float x, float width) => new Rect(p.x + 12f + x, p.y + y, width, 32f);
            /// <summary>
            /// The touch list begins past the form column: 12 px margin, the 256 px column, then a
            /// 12 px gap.
            /// </summary>
            Rect List(float y, float x, float width) => new Rect(p.x + 24f + ColWidth + x, p.y + y, width, 32f);
            public Rect Close => new Rect(p.xMax - 30f, p.y + 6f, 20f, 20f);
            public Rect Download => MobileTouchActive ? Form(p.height - 46f, 0f, ColWidth) : new Rect(p.x + 12f, p.yMax - 50f, 120f, 21f);
            public Rect Label(LobbyField field) => MobileTouchActive
                ? Form(field == LobbyField.Name ? 44f : field == LobbyField.Room ? 102f : 198f, 0f, ColWidth)
                : Slice(field == LobbyField.Name ? 35f : field == LobbyField.Room ? 62f : 89f, 0f, Width - 58f);
            public Rect Seats => MobileTouchActive ? Form(160f, 0f, 80f) : Slice(62f, Width - 168f, 118f);
            public Rect Create => MobileTouchActive ? Form(160f, 88f, ColWidth - 88f) : Slice(62f, Width - 114f, 0f);
            public Rect Join => MobileTouchActive ? Form(218f, ColWidth - 80f, 80f) : Slice(89f, Width - 139f, 0f);
            public Rect Start => LobbyRow(p, p.height - 78f);
            public Rect Leave => LobbyRow(p, p.height - 50f);
            public Rect Next => MobileTouchActive ? List(p.height - 46f, 0f, ColWidth) : LobbyCol(Header, Header.width - 163f, 80f);
            /// <summary>
            /// At least one row, even when the page is too short. Example: desktop height 297 gives
            /// (297 - 177) / 24 = 5 rows; touch height 309 gives (309 - 129) / 36 = 5.
            /// </summary>
            public int Count => Mathf.Max(1, Mathf.FloorToInt((p.height - (MobileTouchActive ? 129f : 177f)) / (MobileTouchActive ? 36 : 24)));
        }
    }
}
