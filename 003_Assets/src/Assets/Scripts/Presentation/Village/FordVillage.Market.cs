/*
 * Runs the village job board and the two market stalls with their salvage caches, for both the
 * host and network guests. A job press from the M key goes through StepVillageJob, which moves a
 * JobCard through the stops of its order and pays out when the last stop is done; guests send a
 * snapshot of their card instead, and the host steps only if its own card still matches. The
 * market is built once by PrepareVillageMarket and rerolled at each dawn. UpdateMarketInput opens
 * a keeper's panel and turns clicks into Buy, Make or Salvage requests; guests forward these as
 * commands and the host applies them through ApplyMarket. NetWriteVillageExtensions and
 * NetReadVillageExtensions carry the job card, coins and cache bytes in one fixed layout.
 */
using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Acts only on the frame M is pressed while a job stop is near. A guest sends trade,
        /// offer, stage and whether a timer runs, so the host can tell which press this was; the
        /// host steps at once.
        /// </summary>
        private void HandleVillageJobInput(UnityEngine.InputSystem.Keyboard keys)
        {
            if (keys == null || !keys.mKey.wasPressedThisFrame || !VillageJobNear) return;
            var card = LocalVillageJob;
            if (NetGuest)
            {
                // The write order here (three bytes, then a bool) must match the read order in
                // NetVillageJobCommand.
                NetSendCommand(JobCommand, w =>
                {
                    w.Write((byte)card.trade);
                    w.Write((byte)card.offer);
                    w.Write((byte)card.stage);
                    w.Write(card.readyAt > 0f);
                });
                return;
            }
            StepVillageJob(card);
        }

        /// <summary>
        /// Host side of a guest's job press. The step runs only when the host card still has the
        /// same trade, offer, stage and timer state, so a repeated or late command for a stop
        /// already passed does nothing.
        /// </summary>
        private void NetVillageJobCommand(BinaryReader reader)
        {
            int trade = reader.ReadByte(), offer = reader.ReadByte();
            int stage = reader.ReadByte();
            bool waiting = reader.ReadBoolean();
            if (!CanUseVillageJob) return;
            var card = EnsureVillageJob(localResident, profession);
            if (card != null && card.trade == trade && card.offer == offer && card.stage == stage
                && (card.readyAt > 0f) == waiting) StepVillageJob(card);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this returns when jobs are unavailable, or when two
        /// loops are done today and the card is back at its first stop.
        /// </summary>
        private void StepVillageJob(JobCard card)
        {
            if (!CanUseVillageJob || card.completedToday >= 2 && card.stage == 0) return;
            var stage = StopFor(card);
            if (!JobCanApproach(feet, JobWaypoint(stage))) return;
            float now = Time.timeSinceLevelLoad;
            // An inspect stop takes two presses: the first starts a 1.25 s wait and returns,
            // presses during the wait are ignored, and a press after it completes the stop.
            if (stage.work == JobWork.Inspect)
            {
                if (card.readyAt == 0f) { card.readyAt = now + 1.25f; ItemNotice("Осмотр начат. Подожди и сверь результат."); return; }
                if (now < card.readyAt) return;
            }
            // A fresh stop whose window has run out sends the card back one stop, to the pickup,
            // and clears the timer, so the sample must be fetched again.
            if (stage.work == JobWork.Fresh && now > card.readyAt)
            {
                card.readyAt = 0f; card.stage--; ItemNotice("Срок доставки истёк. Вернись за новой пробой."); return;
            }
            // A supply stop spends one of the required item; without it the stage stays put.
            if (stage.work == JobWork.Supply && !TakeItem(stage.item, 1)) { ItemNotice("В сумке нет нужного припаса · " + ItemName(stage.item)); return; }
            if (stage.work == JobWork.Light)
            {
                // jobTorches is indexed by the stop's place, so every place used by a Light stop
                // needs a slot, though the slot may be null.
                var torch = jobTorches[(int)stage.place];
                if (torch != null && !torch.lit) SetTorchLit(torch, true);
            }
            if (stage.work == JobWork.Deliver && card.trade == 3 && stage.place is JobPlace.Bakehouse or JobPlace.EastBakehouse) RestockVillageOven(JobWaypoint(stage));
            card.readyAt = 0f;
            var order = OrderFor(card);
            // The stage advances here; reaching the stop count finishes a loop and wraps the card
            // to stage 0.
            if (++card.stage == order.stops.Length)
            {
                card.completedToday++;
                // rotation cycles 0..7. The next offer mixes offset, stride and trade in the low
                // three bits. With offset 2, stride 3 and trade 1, rotation 1 gives (2+3+1)&7 = 6,
                // and rotation 2 gives 9&7 = 1.
                card.rotation = (card.rotation + 1) & 7;
                card.offer = (card.offset + card.rotation * card.stride + card.trade) & 7;
                card.stage = 0;
                AwardCoins(order.wage);
                AwardItem(order.reward, 1);
                RecordWatchFieldOrder();
                ItemNotice(order.title + " · +" + order.wage + " монет");
                return;
            }

            var next = StopFor(card);
            // Entering a fresh stop starts its delivery window: 10 s plus one second per 26 units
            // between the two stops, but never under 16 s. 260 units gives 20 s; 100 units gives
            // 13.8, raised to 16.
            if (next.work == JobWork.Fresh)
            {
                float pickupDistance = Vector2.Distance(JobWaypoint(stage), JobWaypoint(next));
                card.readyAt = now + Mathf.Max(16f, 10f + pickupDistance / 26f);
            }
            ItemNotice("Дальше · " + VillageJobSites[(int)next.place].title);
        }

        /// <summary>
        /// Picks the closest trade-1 worksite whose door lies within 46 units of the delivery
        /// point, comparing squared distances, and adds one flour up to a cap of 3. Nothing changes
        /// if none is in range.
        /// </summary>
        private void RestockVillageOven(Vector2 delivery)
        {
            Worksite nearest = null; float best = 46f * 46f;
            foreach (var worksite in worksites)
            {
                float distance = (worksite.door - delivery).sqrMagnitude;
                if (worksite.trade == 1 && distance < best) { nearest = worksite; best = distance; }
            }
            if (nearest != null) nearest.flour = Mathf.Min(3, nearest.flour + 1);
        }

        /// <summary>
        /// Gives the current stop's position while the local card has fewer than two loops today;
        /// otherwise point is the zero vector and the result is false.
        /// </summary>
        private bool VillageJobWaypoint(out Vector2 point)
        {
            var card = LocalVillageJob;
            bool active = CanUseVillageJob && card != null && card.completedToday < 2;
            point = active ? JobWaypoint(StopFor(card)) : default;
            return active;
        }

        /// <summary>
        /// The panel is at most 273 px wide and centred. Once two loops are done it shrinks to 22
        /// px and shows only the finished line.
        /// </summary>
        private void DrawVillageJobHud(float width, float height, Vector2 pointer)
        {
            var card = LocalVillageJob;
            if (!CanUseVillageJob || card == null) return;
            float panelWidth = Mathf.Min(width - 24f, 273f);
            float x = Mathf.Round((width - panelWidth) * .5f);
            var panel = new Rect(x, 38f, panelWidth, card.completedToday >= 2 ? 22f : 38f);
            HudPanel(panel);
            if (card.completedToday >= 2)
            {
                HudCenter(width * .5f, 42f, "Работа на сегодня закончена", HudMuted);
                return;
            }
            var order = OrderFor(card);
            var stage = StopFor(card);
            string dutyPrefix = WatchRunning && FieldOrderRequired && !carriesWolfMark ? "Дозор · " : "";
            string heading = dutyPrefix + order.title + " · " + (card.stage + 1) + "/" + order.stops.Length + " · +" + order.wage;
            HudCenter(width * .5f, 42f, FitInk(heading, panelWidth - 14f), HudGold);
            bool near = JobCanApproach(feet, JobWaypoint(stage));
            // When far away the line names the target site. Nearby, it shows an inspection in
            // progress or an expired sample to return, and otherwise the stop note, prefixed with
            // the key hint except on touch screens.
            string detail = !near ? VillageJobSites[(int)stage.place].title
                : stage.work == JobWork.Inspect && card.readyAt > Time.timeSinceLevelLoad ? "Осмотр…"
                : stage.work == JobWork.Fresh && card.readyAt < Time.timeSinceLevelLoad ? "Вернуть пробу"
                : (MobileTouchActive ? "" : "M · ") + stage.note;
            // Fresh stops also show the seconds left, rounded up and never below zero.
            if (stage.work == JobWork.Fresh) detail += " · " + Mathf.CeilToInt(Mathf.Max(0f, card.readyAt - Time.timeSinceLevelLoad)) + " с";
            HudCenter(width * .5f, 59f, FitInk(detail, panelWidth - 14f), near ? HudPaper : HudJade);
            if (panel.Contains(pointer)) Hover(VillageJobSites[(int)stage.place].title, stage.note);
        }

        /// <summary>
        /// Appends the job and market block for one recipient: marker byte 177, the field-order
        /// flag, a card presence flag, the card fields, then the market state.
        /// NetReadVillageExtensions reads the same order.
        /// </summary>
        private void NetWriteVillageExtensions(BinaryWriter writer, Resident recipient, float now)
        {
            writer.Write((byte)177);
            writer.Write(villageFieldOrderDone);
            var card = EnsureVillageJob(recipient, NetActorTrade(recipient));
            writer.Write(card != null);
            if (card != null)
            {
                // Keep all three board choices, the order position, today's finished loops, and
                // a remaining bread window (never a server clock).
                writer.Write((byte)card.trade); writer.Write((byte)card.offer); writer.Write((byte)card.stage);
                writer.Write((byte)card.completedToday); writer.Write(card.readyAt > 0f);
                // The timer goes out as time remaining relative to now, and the reader adds it to
                // its own clock.
                writer.Write(NetLeft(card.readyAt, now));
            }
            NetWriteMarketState(writer, recipient);
        }

        private void NetReadVillageExtensions(BinaryReader reader, float now)
        {
            // Village jobs and market shops are appended at the end of the village
            // datagram; a packet without them ends here.
            if (reader.BaseStream.Position == reader.BaseStream.Length) { remoteJob = null; return; }
            // An unknown marker drops the remote card and skips the market state as well.
            if (reader.ReadByte() != 177) { remoteJob = null; return; }
            villageFieldOrderDone = reader.ReadBoolean();
            if (reader.ReadBoolean())
            {
                // The remote card is created once and reused across packets.
                if (remoteJob == null) remoteJob = new JobCard();
                int trade = reader.ReadByte(), offer = reader.ReadByte();
                int stage = reader.ReadByte(), done = reader.ReadByte();
                bool waiting = reader.ReadBoolean(); float left = reader.ReadSingle();
                // Every field is read before validation, so the stream stays aligned for
                // NetReadMarketState even when the card is rejected. Indices that do not exist in
                // VillageJobBook, or more than two loops, drop the card.
                if (trade >= VillageJobBook.Length || offer >= VillageJobBook[trade].Length
                    || stage >= VillageJobBook[trade][offer].stops.Length || done > 2) remoteJob = null;
                else { remoteJob.trade = trade; remoteJob.offer = offer; remoteJob.stage = stage; remoteJob.completedToday = done; remoteJob.readyAt = waiting ? now + left : 0f; }
            }
            else remoteJob = null;
            NetReadMarketState(reader);
        }

        private bool MarketOpen { get { return openMarket != null; } }
        /// <summary>
        /// The market trades whenever the moon is not up.
        /// </summary>
        private bool MarketDay { get { return !MoonIsUp; } }

        private void AwardCoins(int amount)
        {
            // Amounts of zero or less are ignored. The balance is capped at 999, so 990 plus 25
            // gives 999, which also fits the ushort used by NetWriteMarketState.
            if (amount <= 0 || localResident == null) return;
            var owner = Owner(localResident);
            owner.coins = Math.Min(999, owner.coins + amount);
        }

        /// <summary>
        /// Keepers and salvage caches are always built, but sprites are placed only when a world is
        /// drawn. marketReady must be set before ResetMarketRound, which does nothing until it is
        /// true.
        /// </summary>
        private void PrepareVillageMarket()
        {
            witchKeeper = new MarketKeeper("Ларёк ведьмы", "Witch", new Vector2(532f, 352f), new Vector2(548f, 369f), new Vector2(556f, 360f), WitchStock);
            engineerKeeper = new MarketKeeper("Мастерская инженера", "Engineer", new Vector2(1018f, 603f), new Vector2(1021f, 626f), new Vector2(1034f, 611f), EngineerRecipes);
            if (!netHeadlessWorld)
            {
                if (library.TryGetValue("WitchStall", out var stallDrawing))
                    Place("WitchStall", stallDrawing.still, WitchStallAt, (int)WitchStallAt.y, true);
                PrepareMarketKeeper(witchKeeper); PrepareMarketKeeper(engineerKeeper);
                salvageFull = Resources.Load<Sprite>("FordFlat/Hearth/SalvageBox");
                salvageEmpty = Resources.Load<Sprite>("FordFlat/Hearth/SalvageBoxEmpty");
            }
            for (int i = 0; i < villageSalvage.Length; i++)
            {
                var cache = villageSalvage[i] = new SalvageCache();
                // A cache gets a drawn figure only when the full-box sprite loaded; the update
                // code skips caches without one.
                if (salvageFull) cache.ink = Place("Утиль", salvageFull, SalvageSites[i][0]);
            }
            marketReady = true; ResetMarketRound();
        }

        private void PrepareMarketKeeper(MarketKeeper keeper)
        {
            // Missing artwork leaves drawing and ink unset. AnimateMarketKeeper returns before
            // touching drawing whenever ink is unset.
            if (library.TryGetValue(keeper.artwork, out var drawing)) { keeper.drawing = drawing; keeper.ink = Place(keeper.artwork, drawing.still, keeper.counter); }
            if (library.TryGetValue("ClosedNotice", out var notice)) keeper.notice = Place("Закрыто", notice.still, keeper.sign);
        }

        private bool MarketBlocks(Vector2 point)
        {
            // A box 74 units wide around the stall anchor, from 27 below it to 2 above on the y
            // axis.
            var d = point - WitchStallAt;
            return Mathf.Abs(d.x) < 37f && d.y > -27f && d.y < 2f;
        }

        /// <summary>
        /// Closes any open panel, then puts the keepers straight at the counter by day or at the
        /// door by night, so no walk plays after a reset.
        /// </summary>
        private void ResetMarketRound()
        {
            CloseMarket();
            if (!marketReady) return;
            marketWasNight = !MarketDay;
            RerollSalvage();
            witchKeeper.progress = engineerKeeper.progress = MarketDay ? 1f : 0f;
        }

        /// <summary>
        /// Host only; guests take cache state from the network. Caches reroll once, on the
        /// night-to-day change.
        /// </summary>
        private void UpdateMarketDay()
        {
            if (!marketReady || NetGuest) return;
            if (marketWasNight && MarketDay) RerollSalvage();
            marketWasNight = !MarketDay;
        }

        private void UpdateMarketWorld(float time, float dt)
        {
            if (!marketReady || netHeadlessWorld) return;
            AnimateMarketKeeper(witchKeeper, time, dt);
            AnimateMarketKeeper(engineerKeeper, time, dt);
            for (int slot = 0; slot < villageSalvage.Length; slot++)
            {
                var cache = villageSalvage[slot];
                if (!cache.ink) continue;
                // A cache whose site is -1 has no valid spot and stays hidden.
                cache.ink.enabled = cache.site >= 0;
                if (!cache.ink.enabled) continue;
                var site = SalvageSites[slot][cache.site];
                var sprite = cache.emptied && salvageEmpty ? salvageEmpty : salvageFull;
                if (cache.ink.sprite != sprite) SetDrawing(cache.ink, sprite);
                PoseFigure(cache.ink, site, 0f, 0);
            }
        }

        /// <summary>
        /// progress runs from 0 at the door to 1 at the counter, at 1.7 per second, so a full walk
        /// takes about 0.59 s. The closed sign shows only at night once the keeper is fully back at
        /// the door.
        /// </summary>
        private void AnimateMarketKeeper(MarketKeeper keeper, float time, float dt)
        {
            float target = MarketDay ? 1f : 0f;
            keeper.progress = Mathf.MoveTowards(keeper.progress, target, dt * 1.7f);
            bool moving = keeper.progress != target;
            if (keeper.notice)
            {
                keeper.notice.enabled = !MarketDay && keeper.progress == 0f;
                if (keeper.notice.enabled) PoseFigure(keeper.notice, keeper.sign, 1f, 0);
            }
            if (!keeper.ink) return;
            keeper.ink.enabled = keeper.progress > 0f;
            if (!keeper.ink.enabled) return;
            var site = Vector2.Lerp(keeper.door, keeper.counter, keeper.progress);
            // The walk direction comes from the door-to-counter vector, flipped at night, in
            // screen space. The larger axis picks the facing, and a keeper standing still faces
            // south.
            var travel = ToScreen((keeper.counter - keeper.door) * (MarketDay ? 1f : -1f));
            string direction = !moving ? "South" : Mathf.Abs(travel.x) > Mathf.Abs(travel.y)
                ? (travel.x < 0 ? "West" : "East") : (travel.y < 0 ? "North" : "South");
            var motion = keeper.drawing.Find((moving ? "Walk" : "Idle") + direction);
            // Falls back to the still sprite when the drawing has no clip for that state and
            // direction.
            var sprite = motion == null ? keeper.drawing.still : motion.At(time);
            if (keeper.ink.sprite != sprite) SetDrawing(keeper.ink, sprite);
            PoseFigure(keeper.ink, site, 0f, 0);
        }

        /// <summary>
        /// Each slot scans its sites in a circle from a random start and takes the first standable
        /// one other than the previous site. With four sites, start 2 and previous 3, it tries 2,
        /// skips 3, then 0 and 1. If none fits, the previous site is kept when still standable;
        /// otherwise the cache hides with -1.
        /// </summary>
        private void RerollSalvage()
        {
            for (int slot = 0; slot < villageSalvage.Length; slot++)
            {
                var cache = villageSalvage[slot]; var sites = SalvageSites[slot];
                int start = marketRandom.Next(sites.Length), previous = cache.site;
                cache.site = -1;
                for (int step = 0; step < sites.Length; step++)
                {
                    int place = (start + step) % sites.Length;
                    if (place != previous && CanStand(sites[place])) { cache.site = place; break; }
                }
                if (cache.site < 0 && previous >= 0 && CanStand(sites[previous])) cache.site = previous;
                cache.emptied = false; cache.contents = RollSalvage();
            }
            if (NetAuthority) netNextState = 0f;
        }

        /// <summary>
        /// A roll of 0..99 gives Resin 24%, Cloth 22%, Copper 19%, Glass 15%, SilverDust 7%, Oil
        /// 6%, Flour 4% and WispSalt 3%. Next(1, 3) excludes 3, so resin and cloth come as 1 or 2.
        /// </summary>
        private Supply RollSalvage()
        {
            int roll = marketRandom.Next(100);
            if (roll < 24) return new Supply(FordItem.Resin, marketRandom.Next(1, 3));
            if (roll < 46) return new Supply(FordItem.Cloth, marketRandom.Next(1, 3));
            if (roll < 65) return new Supply(FordItem.Copper, 1);
            if (roll < 80) return new Supply(FordItem.Glass, 1);
            if (roll < 87) return new Supply(FordItem.SilverDust, 1);
            if (roll < 93) return new Supply(FordItem.Oil, 1);
            if (roll < 97) return new Supply(FordItem.Flour, 1);
            return new Supply(FordItem.WispSalt, 1);
        }

        private bool MarketCanAct
        {
            get { return marketReady && satchelReady && localResident != null
                    && CanHold(localResident) && !WatchFinished && !CouncilActive; }
        }

        private MarketKeeper NearbyMarket()
        {
            // A keeper counts as reachable within 34 units with an open line. The witch is checked
            // first and wins when both qualify, and neither is offered at night.
            bool Reachable(MarketKeeper keeper) => (feet - keeper.counter).sqrMagnitude <= 34f * 34f && OpenSegment(feet, keeper.counter);
            return !MarketCanAct || !MarketDay ? null : Reachable(witchKeeper) ? witchKeeper : Reachable(engineerKeeper) ? engineerKeeper : null;
        }

        /// <summary>
        /// Returns the closest visible, unemptied cache within 29 units that has an open line, or
        /// -1 if there is none.
        /// </summary>
        private int NearbySalvage()
        {
            if (!MarketCanAct) return -1;
            int best = -1; float distance = 29f * 29f;
            for (int slot = 0; slot < villageSalvage.Length; slot++)
            {
                var cache = villageSalvage[slot];
                if (cache.site < 0 || cache.emptied) continue;
                var site = SalvageSites[slot][cache.site]; float d = (site - feet).sqrMagnitude;
                if (d < distance && OpenSegment(feet, site)) { distance = d; best = slot; }
            }
            return best;
        }

        private void RequestMarket(MarketOperation action, int choice = 0)
        {
            // Both action and choice go out as single bytes, so choices above 255 would wrap.
            if (NetGuest) NetSendCommand(NetMarketCommand, w => { w.Write((byte)action); w.Write((byte)choice); });
            else ApplyMarket(action, choice);
        }

        private void ApplyMarket(MarketOperation action, int choice)
        {
            if (!MarketCanAct) return;
            if (action == MarketOperation.Salvage) { int slot = NearbySalvage(); if (slot >= 0) SearchSalvage(slot); return; }
            if (action != MarketOperation.Buy && action != MarketOperation.Make) return;
            // The engineer only takes Make and the witch only takes Buy, and the choice must index
            // the keeper's wares.
            var keeper = NearbyMarket(); if (keeper == null || (keeper == engineerKeeper) != (action == MarketOperation.Make)
                || choice < 0 || choice >= keeper.wares.Length) return;
            var order = keeper.wares[choice]; var owner = Owner(localResident);
            if (owner.coins < order.price) { ItemNotice("Не хватает монет"); return; }
            if (!CanAffordIngredients(order, owner.bag)) { ItemNotice("Не хватает материалов"); return; }
            // Ingredients and product are tried on a copy of the bag. If the product does not
            // fully fit, nothing is taken, and the real bag and coins change only after the copy
            // succeeds.
            var next = new FordSatchel(); next.CopyFrom(owner.bag);
            foreach (var part in order.ingredients) next.Take(part.item, part.count);
            if (next.Add(order.item, order.pieces) != order.pieces) { ItemNotice("В сумке нет места"); return; }
            owner.bag.CopyFrom(next); owner.coins -= order.price;
            ItemNotice((action == MarketOperation.Make ? "Готово · " : "Куплено · ") + ItemName(order.item));
        }

        private static bool CanAffordIngredients(MarketOrder order, FordSatchel bag)
        {
            // An order with no ingredients always passes.
            foreach (var part in order.ingredients) if (bag.Total(part.item) < part.count) return false;
            return true;
        }

        private void SearchSalvage(int index)
        {
            var cache = villageSalvage[index]; var find = cache.contents;
            // The whole find must fit or nothing is taken; a partial pickup never happens.
            if (Bag.RoomFor(find.item) < find.count) { ItemNotice("Освободи место в сумке"); return; }
            Bag.Add(find.item, find.count); cache.emptied = true;
            ItemNotice($"В утиле · {ItemName(find.item)} ×{find.count}");
            if (NetAuthority) netNextState = 0f;
        }

        private void NetWriteMarketState(BinaryWriter w, Resident recipient)
        {
            // Coins go out as a ushort, which the 999 cap keeps in range.
            w.Write((ushort)Owner(recipient).coins);
            foreach (var cache in villageSalvage)
                w.Write(cache == null || cache.site < 0 ? (byte)255 : (byte)(cache.site | (cache.emptied ? 128 : 0)));
        }

        private void NetReadMarketState(BinaryReader r)
        {
            // The reader must have as many caches as the writer sent bytes, one byte each.
            int coins = r.ReadUInt16(); if (localResident != null) Owner(localResident).coins = Math.Min(999, coins);
            for (int i = 0; i < villageSalvage.Length; i++)
            {
                byte b = r.ReadByte();
                var cache = villageSalvage[i];
                if (cache != null)
                {
                    int site = b & 127;
                    // 255 decodes as site 127 with emptied set; any index outside the slot's site
                    // list, including 127, becomes -1 and hides the cache.
                    cache.site = site < SalvageSites[i].Length ? site : -1;
                    cache.emptied = (b & 128) != 0;
                }
            }
        }

        private static bool DrawMarketHearthArt(string art, float x, float y, int scale = 1)
        {
            // Only names in marketHudNames are drawn. Each sprite is loaded once and cached,
            // including a failed load, which then keeps returning false.
            if (!marketHudNames.Contains(art)) return false;
            if (!marketHudInks.TryGetValue(art, out var sprite)) marketHudInks.Add(art, sprite = Resources.Load<Sprite>(HearthArt + art));
        if (!sprite) return false;
        var texture = sprite.texture; var source = sprite.rect;
        // Converts the sprite's pixel rect to texture coordinates; a sprite at x 32 in a 128-wide
        // texture starts at u 0.25.
        var texel = new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height);
        GUI.DrawTextureWithTexCoords(new Rect(Mathf.Round(x), Mathf.Round(y), source.width * scale, source.height * scale), texture, texel);
            return true;
        }

        /// <summary>
        /// Records the frame the panel closed in hudClosedOn and clears the page and any held HUD
        /// press.
        /// </summary>
        private void CloseMarket() { if (openMarket == null) return; openMarket = null; marketPage = 0; hudClosedOn = Time.frameCount; ForgetHudPress(); }

        /// <summary>
        /// Returns true when the market used this frame's input. While closed, F5 asks for a
        /// salvage search and Enter opens the nearest keeper.
        /// </summary>
        private bool UpdateMarketInput(float w, float h, Vector2 pointer, UnityEngine.InputSystem.Keyboard keys, bool press)
        {
            if (WatchFinished || CouncilActive || CraftOpen || !MarketCanAct) { CloseMarket(); return false; }
            bool enter = keys != null && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame);
            if (!MarketOpen)
            {
                if (hudHelp || OnlineMenuOpen) return false;
                if (keys != null && keys.f5Key.wasPressedThisFrame) RequestMarket(MarketOperation.Salvage, 0);
                if (!enter) return false;
                openMarket = NearbyMarket(); if (!MarketOpen) return false;
                marketPage = 0; ForgetHudPress(); return true;
            }
            // Enter, Escape, or moving so the nearest keeper changes all close the panel.
            if (enter || keys != null && keys.escapeKey.wasPressedThisFrame || NearbyMarket() != openMarket) { CloseMarket(); return true; }
            var panel = MarketPanel(w, h);
            if (press && MarketClose(panel).Contains(pointer)) { CloseMarket(); return true; }
            // Four wares per page, rounded up: nine wares make three pages, numbered 0 to 2.
            int pages = (openMarket.wares.Length + 4 - 1) / 4;
            bool previous = keys != null && keys.leftArrowKey.wasPressedThisFrame || press && MarketPrevious(panel).Contains(pointer);
            bool later = keys != null && keys.rightArrowKey.wasPressedThisFrame || press && MarketNext(panel).Contains(pointer);
            if (previous || later) { marketPage = Mathf.Clamp(marketPage + (previous ? -1 : 1), 0, pages - 1); return true; }
            if (!press) return true; int first = 4 * marketPage;
            for (int i = 0; i < 4 && first + i < openMarket.wares.Length; i++)
                if (MarketRow(panel, i).Contains(pointer)) { RequestMarket(openMarket == engineerKeeper ? MarketOperation.Make : MarketOperation.Buy, first + i); break; }
            return true;
        }

        /// <summary>
        /// Up to 416 px wide with a 7 px margin each side. The 210 px height is centred but never
        /// starts above 4 px. Input and drawing use these same rect helpers, so clicks match what
        /// is drawn.
        /// </summary>
        private static Rect MarketPanel(float w, float h)
        {
            float width = Mathf.Min(416f, w - 14f);
            return new Rect(Mathf.Floor((w - width) * .5f), Mathf.Max(4f, Mathf.Floor((h - 210f) * .5f)), width, 210f);
        }
        private static Rect MarketClose(Rect p) => new Rect(p.xMax - 27f, p.y + 7f, 19f, 18f);
        private static Rect MarketPrevious(Rect p) => new Rect(p.x + 13f, p.yMax - 29f, 25f, 20f);
        private static Rect MarketNext(Rect p) => new Rect(p.xMax - 38f, p.yMax - 29f, 25f, 20f);
        /// <summary>
        /// Rows begin 41 px down at a 32 px pitch; the fourth ends at 167, clear of the arrows at
        /// 181.
        /// </summary>
        private static Rect MarketRow(Rect p, int i) => new Rect(p.x + 10f, p.y + 41f + 32 * i, p.width - 20f, 30f);

        private void DrawMarketCoinCount(float x, float y, int coins)
        {
            DrawMarketHearthArt("Trade", x, y);
            Tag(x + 19f, y + 1f, coins.ToString(), HudGold);
        }

        /// <summary>
        /// The purse sits at a fixed spot at the top left, with a hover tip over its 58 by 21 area.
        /// </summary>
        private void DrawTravelPurse(Vector2 pointer)
        {
            if (!marketReady || localResident == null) return;
            var at = new Vector2(9f, 54f); DrawMarketCoinCount(at.x, at.y, Owner(localResident).coins);
            if (new Rect(at.x, at.y, 58f, 21f).Contains(pointer)) Hover("Сбережения", "За работу в деревне. Принимают ведьма и инженер.");
        }

        private void DrawMarketHud(float w, float h, Vector2 pointer)
        {
            var panel = MarketPanel(w, h); HudPanel(panel); Rivet(panel.x + 5f, panel.y + 5f); Rivet(panel.xMax - 8f, panel.yMax - 8f);
            HudText(panel.x + 12f, panel.y + 8f, openMarket.name, HudPaper, 16);
            var close = MarketClose(panel); HudPanel(close); HudCenter(close.center.x, close.y + 1f, "×", close.Contains(pointer) ? HudGold : HudMuted);
            int coins = Owner(localResident).coins;
            DrawMarketCoinCount(panel.xMax - 104f, panel.y + 7f, coins);
            Bar(panel.x + 10f, panel.y + 31f, panel.width - 20f, 1f, HudRim);
            int first = 4 * marketPage;
            for (int drawn = 0; drawn < 4 && first + drawn < openMarket.wares.Length; drawn++)
            {
                var order = openMarket.wares[first + drawn]; var row = MarketRow(panel, drawn);
                if (row.Contains(pointer)) HudPanel(row);
                HudIcon(row.x + 5f, row.y + 5f, order.item);
                string name = ItemName(order.item) + (order.pieces > 1 ? $" ×{order.pieces}" : "");
                // Ingredient slots start 165 px from the row's right edge; the name column narrows
                // to end before them when the order has ingredients.
                float price = row.xMax - 48f - 117f, start = row.x + 32f, nameWidth = order.ingredients.Length != 0 ? price - row.x - 37f : row.width - 82f;
                HudText(start, row.y + 6f, FitInk(name, nameWidth), HudPaper, 16);
                if (row.Contains(pointer) && HudMeasure(name, 16) > nameWidth) Hover(name, openMarket.name);
                for (int part = 0; part < order.ingredients.Length; part++)
                {
                    var need = order.ingredients[part]; var slot = new Rect(price + part * RecipeSlotPitch, row.y + 3f, 36f, 24f);
                    HudPanel(slot); int have = Bag.Total(need.item);
                    HudIcon(slot.x + 2f, slot.y + 2f, need.item);
                    // An ingredient count is muted when the bag holds fewer than needed, and the
                    // price below is muted when coins fall short.
                    string amount = need.count.ToString(); HudText(slot.xMax - 4f - HudMeasure(amount, 16), slot.y + 4f, amount, have >= need.count ? HudPaper : HudMuted, 16);
                    if (slot.Contains(pointer)) Hover(ItemName(need.item), $"В сумке {have} · нужно {need.count}");
                }
                string value = order.price.ToString(); HudText(row.xMax - 28f - HudMeasure(value, 16), row.y + 7f, value, coins >= order.price ? HudGold : HudMuted, 16);
                DrawMarketHearthArt("Trade", row.xMax - 26f, row.y + 5f);
            }
            Rect previous = MarketPrevious(panel), later = MarketNext(panel); HudPanel(previous); HudPanel(later);
            HudCenter(previous.center.x, previous.y + 2f, "<", previous.Contains(pointer) ? HudGold : HudMuted);
            HudCenter(later.center.x, later.y + 2f, ">", later.Contains(pointer) ? HudGold : HudMuted);
            // A message still within its display time takes the footer; otherwise the footer shows
            // the page number out of the page count.
            if (Time.timeSinceLevelLoad < messageUntil && !string.IsNullOrEmpty(runeMessage)) HudCenter(panel.center.x, previous.y + 2f, FitInk(runeMessage, panel.width - 98f), HudJade);
            else HudCenter(panel.center.x, previous.y + 2f, $"{marketPage + 1}/{(openMarket.wares.Length + 4 - 1) / 4}", HudMuted);
        }

        /// <summary>
        /// Flat view picks Vampire or Werewolf by night type; otherwise Wolf. IsMonsterDrawing
        /// accepts these same three names.
        /// </summary>
        private string MonsterDrawingName { get { return flatView ? (vampireNight ? "Vampire" : "Werewolf") : "Wolf"; } }

        private static bool IsMonsterDrawing(Drawing drawing) => drawing != null && (drawing.name == "Wolf" || drawing.name == "Werewolf" || drawing.name == "Vampire");
    }
}
