/*
 * Keeps a chat overlay that merges the owner's inbox with messages sent from this panel and lets
 * the user pick a channel and recipient, then compose and submit. Each Tick refreshes routing
 * choices, counts unread messages, pairs inbox echoes of our own sends with their local entries by
 * correlation id, sorts everything into rows, and rebuilds the log only when a signature of those
 * rows changes. Send submits a command through the owner and records an Outgoing entry. OnEvent
 * then updates that entry from delivery results. Scrolls run through a revision-checked scheduled
 * callback, so user scrolling cancels a pending auto-scroll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Actor.Networking;
using Actor.Protocol.Standard.Communication.V1;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.UI
{
    // The communication overlay: message log, routing and composer.
    public sealed class CommunicationPanel : IDisposable
    {
        /// <summary>
        /// A message submitted from this panel, kept in the sent list until ExpiresAt passes.
        /// Correlation links it to delivery receipts and to its echo in the inbox.
        /// </summary>
        private sealed class Outgoing
        {
            /// <summary>
            /// Status stays "Pending" until OnEvent replaces it with receipt text.
            /// </summary>
            public string Correlation, Text, Channel, Recipient, Status = "Pending";
            /// <summary>
            /// ExpiresAt is SentAtUnixMs plus the command TTL of 300000 ms. AcceptedAtUnixMs stays
            /// 0 until a server time is known.
            /// </summary>
            public long ExpiresAt, SentAtUnixMs, AcceptedAtUnixMs;
            public ulong ServerSequence;
            public string MessageId = "";
        }
        /// <summary>
        /// One entry in the rendered log: Incoming is set for inbox messages and Outgoing for our
        /// own, and SentAtUnixMs, Sequence and Key are the sort keys.
        /// </summary>
        private sealed class Row
        {
            public MessageReceivedEvent Incoming;
            public Outgoing Outgoing;
            public long SentAtUnixMs;
            public ulong Sequence;
            public string Key;
        }
        private readonly NetworkCooperation owner;
        /// <summary>
        /// Capped at 16 entries in Send, oldest first out.
        /// </summary>
        private readonly List<Outgoing> sent = new List<Outgoing>();
        private readonly ScrollView log;
        private readonly DropdownField channel;
        private readonly DropdownField recipient;
        private readonly TextField composer;
        private readonly Label receipt;
        private readonly Button send;
        private readonly Button newer;
        private readonly Toggle sensitive;
        /// <summary>
        /// signature is the last rendered row summary; peersSignature is the last channel and peer
        /// summary seen by RefreshPeers.
        /// </summary>
        private string signature = "", peersSignature = "";
        private bool visible, human, social;
        private int unread;
        /// <summary>
        /// Last owner.MessageCount seen, so Tick can add only the new arrivals to unread.
        /// </summary>
        private long receivedSeen;
        private IVisualElementScheduledItem pendingScroll;
        /// <summary>
        /// Bumped on every cancel; a scheduled scroll runs only if the revision it captured is
        /// still current.
        /// </summary>
        private long scrollRevision;
        public readonly VisualElement Root;
        /// <summary>
        /// Task id set by Prepare, used by the next Send and then cleared.
        /// </summary>
        private string preparedScope = "";
        public int Unread => unread;
        public CommunicationPanel(NetworkCooperation endpoint, VisualElement parent, bool socialMode)
        {
            owner = endpoint; social = socialMode;
            Root = ArenaUI.Element("chat", parent);
            log = new ScrollView(); log.AddToClassList("chat-log"); Root.Add(log);
            // Wheel and pointer-down are caught in the trickle-down phase, so a manual scroll
            // cancels any queued auto-scroll before the view handles the input.
            log.RegisterCallback<WheelEvent>(_ => CancelPendingScroll(), TrickleDown.TrickleDown);
            log.RegisterCallback<PointerDownEvent>(_ => CancelPendingScroll(), TrickleDown.TrickleDown);
            log.RegisterCallback<KeyDownEvent>(e =>
            {
                var key = e.keyCode;
                if (key == KeyCode.UpArrow || key == KeyCode.DownArrow
                    || key == KeyCode.PageUp || key == KeyCode.PageDown
                    || key == KeyCode.Home || key == KeyCode.End)
                    CancelPendingScroll();
            }, TrickleDown.NoTrickleDown);
            // Shown when a rebuild leaves the reader above the bottom; clicking it jumps down and
            // clears the unread count.
            newer = ArenaUI.Button("New messages ↓", () => { ToBottom(); unread = 0; }, "quiet", Root);
            ArenaUI.Show(newer, false);
            var form = ArenaUI.Element("chat-composer", Root);
            var routing = ArenaUI.Element("row wrap chat-routing", form);
            channel = new DropdownField("Channel", new List<string>(), -1);
            channel.AddToClassList("channel");
            routing.Add(channel);
            recipient = new DropdownField("To", new List<string>(), -1);
            recipient.AddToClassList("channel");
            routing.Add(recipient);
            sensitive = new Toggle("Private task content");
            form.Add(sensitive);
            ArenaUI.Show(sensitive, !social);
            composer = ArenaUI.Field("", "", _ => UpdateSend(), 512, form);
            composer.multiline = true;
            composer.AddToClassList("chat-compose-text");
            // Ctrl or Cmd plus Return sends, except while an IME is composing. The event is
            // stopped so no later handler acts on the same keypress.
            composer.RegisterCallback<KeyDownEvent>(e =>
            {
                if (!ArenaUI.IMEComposing && (e.ctrlKey || e.commandKey)
                    && e.keyCode == KeyCode.Return)
                {
                    Send();
                    e.StopPropagation();
                }
            }, TrickleDown.NoTrickleDown);
            var sendRow = ArenaUI.Element("row wrap", form);
            receipt = ArenaUI.Text("", "chat-receipt grow", sendRow);
            send = ArenaUI.Button("Send", Send, "primary", sendRow);
            // Paired with the unsubscribe in Dispose.
            owner.PermittedEvent += OnEvent;
            channel.RegisterValueChangedCallback(_ => UpdateSend());
            recipient.RegisterValueChangedCallback(_ => UpdateSend());
        }
        /// <summary>
        /// Pre-fills a direct message to actorId. Peers are refreshed first so the recipient label
        /// is among the choices. An unknown actorId leaves the current recipient in place.
        /// </summary>
        public void Prepare(string actorId, string text, bool privateContent, string scope)
        {
            RefreshPeers();
            channel.SetValueWithoutNotify("direct");
            var peer = owner.Peers.Peers.FirstOrDefault(p => p.ActorId == actorId);
            if (peer != null) recipient.SetValueWithoutNotify(peer.DisplayName + " · " + Short(peer.ActorId));
            composer.value = text;
            sensitive.value = privateContent;
            preparedScope = scope ?? "";
            composer.Focus();
        }
        /// <summary>
        /// First six characters of an id, for example "abcdef123" becomes "abcdef". RecipientId
        /// rebuilds the same label to map back.
        /// </summary>
        private static string Short(string id) => id.Length <= 6 ? id : id.Substring(0, 6);
        public void Tick(bool isVisible, bool isHuman)
        {
            visible = isVisible; human = isHuman; RefreshPeers();
            if (owner.MessageCount != receivedSeen)
            {
                // Example: receivedSeen 10, MessageCount 13, panel hidden gives unread plus 3.
                // Math.Max keeps a drop in the count from subtracting.
                if (!visible) unread += (int)Math.Max(0, owner.MessageCount - receivedSeen);
                receivedSeen = owner.MessageCount;
            }
            if (visible) unread = 0;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Expired own messages are dropped for good, while expired inbox messages are only
            // filtered out below.
            sent.RemoveAll(message => message.ExpiresAt <= now);
            var incoming = owner.Inbox.Where(m => m.ExpiresAtUnixMs > now).ToArray();
            var rows = new List<Row>(incoming.Length + sent.Count);
            string me = owner.GetComponent<NetworkCharacter>().AuthoritativeActorId;
            foreach (var message in incoming)
            {
                // An inbox message from us that matches a tracked correlation only copies server
                // time, id and sequence onto the Outgoing entry and is skipped, so the message
                // shows once. Without a match it is shown as an ordinary incoming row.
                var mine = message.SenderActorId == me
                    ? sent.FirstOrDefault(s => s.Correlation == message.CorrelationId) : null;
                if (mine != null)
                {
                    if (message.ServerUnixMs > 0) mine.AcceptedAtUnixMs = message.ServerUnixMs;
                    mine.MessageId = message.MessageId;
                    mine.ServerSequence = message.ServerSequence;
                    continue;
                }
                // Sequence 0 counts as ulong.MaxValue, so unsequenced rows sort after sequenced
                // ones that have the same time.
                rows.Add(new Row {
                    Incoming = message,
                    SentAtUnixMs = message.ServerUnixMs,
                    Sequence = message.ServerSequence > 0 ? message.ServerSequence : ulong.MaxValue,
                    Key = message.MessageId
                });
            }
            // Own rows sort by server acceptance time when known, else local send time. Their key
            // is the server message id when known, else the correlation.
            rows.AddRange(sent.Select(message => new Row {
                Outgoing = message,
                SentAtUnixMs = message.AcceptedAtUnixMs > 0 ? message.AcceptedAtUnixMs : message.SentAtUnixMs,
                Sequence = message.ServerSequence > 0 ? message.ServerSequence : ulong.MaxValue,
                Key = message.MessageId.Length > 0 ? message.MessageId : message.Correlation
            }));
            // The ordinal key tiebreak keeps the order stable when time and sequence are equal.
            rows = rows.OrderBy(row => row.SentAtUnixMs).ThenBy(row => row.Sequence)
                .ThenBy(row => row.Key, StringComparer.Ordinal).ToList();
            // The human flag is included because redaction depends on it, and Status is included
            // so a change such as "Pending" to "Server accepted" forces a redraw.
            string next = human + "|" + string.Join("|", rows.Select(
                row => row.Key + ":" + row.SentAtUnixMs + ":" + row.Sequence
                    + ":" + row.Outgoing?.Status));
            if (next != signature)
            {
                float previousScroll = log.verticalScroller.value;
                // Counts as at the bottom within 28 units of the maximum. For example, highValue
                // 500 and value 480 qualifies.
                bool bottom = previousScroll
                    >= log.verticalScroller.highValue - 28f;
                signature = next;
                log.Clear();
                foreach (var row in rows)
                {
                    var card = ArenaUI.Element("message", log);
                    if (row.Incoming != null)
                    {
                        var message = row.Incoming;
                        ArenaUI.Text(owner.DisplayName(message.SenderActorId) + " · "
                            + message.ChannelId + " · player claim", "muted", card);
                        // Sensitive text is hidden when the viewer is not human.
                        ArenaUI.Text(message.Sensitive && !human
                            ? "[Private task content]" : message.Text,
                            "message-content", card);
                    }
                    else
                    {
                        var message = row.Outgoing;
                        ArenaUI.Text("You · " + message.Channel + " · player claim · "
                            + message.Status, "muted", card);
                        ArenaUI.Text(human ? message.Text : "[Own submitted message]",
                            "message-content", card);
                    }
                }
                if (rows.Count == 0) ArenaUI.Text("No messages yet. Share what you observed; distinguish evidence from suspicion.", "muted", log);
                // At the bottom the log sticks to the end. Otherwise the earlier position is
                // restored after the rebuild, and the newer button appears if the panel is
                // visible.
                if (bottom) ToBottom();
                else
                {
                    ScheduleScroll(previousScroll, false);
                    ArenaUI.Show(newer, visible);
                }
            }
            // Typing needs a human viewer and at least one allowed channel.
            composer.SetEnabled(human && owner.Peers.AllowedChannels.Count > 0);
            ArenaUI.Show(recipient, channel.value == "direct");
            UpdateSend();
        }
        /// <summary>
        /// Rebuilds both dropdowns only when the allowed channels or peers change. A previous
        /// selection is kept if still offered, else the first choice or "". Our own actor is left
        /// out of the recipients.
        /// </summary>
        private void RefreshPeers()
        {
            var peers = string.Join("|", owner.Peers.AllowedChannels)
                + "|" + string.Join("|", owner.Peers.Peers.Select(p => p.ActorId + p.DisplayName));
            if (peers == peersSignature) return;
            peersSignature = peers;
            string previousChannel = channel.value;
            channel.choices = owner.Peers.AllowedChannels.ToList();
            if (!channel.choices.Contains(previousChannel))
                channel.SetValueWithoutNotify(channel.choices.FirstOrDefault() ?? "");
            string previous = recipient.value;
            recipient.choices = owner.Peers.Peers.Where(p => p.ActorId
                != owner.GetComponent<NetworkCharacter>().AuthoritativeActorId)
                .Select(p => p.DisplayName + " · " + Short(p.ActorId)).ToList();
            if (!recipient.choices.Contains(previous))
                recipient.SetValueWithoutNotify(recipient.choices.FirstOrDefault() ?? "");
        }
        /// <summary>
        /// Maps the selected label back to an actor id, or "" when nothing matches. If two peers
        /// share a label, the first one wins.
        /// </summary>
        private string RecipientId() => owner.Peers.Peers.FirstOrDefault(
            p => p.DisplayName + " · " + Short(p.ActorId) == recipient.value)?.ActorId ?? "";
        private void UpdateSend()
        {
            // Counts UTF-8 bytes, not characters: 200 three-byte characters make 600 bytes, which
            // is over 512 and disables Send. The null check covers the composer callback firing
            // during construction before send exists.
            int bytes = System.Text.Encoding.UTF8.GetByteCount(composer.value ?? "");
            if (send == null) return;
            send.SetEnabled(human && bytes > 0 && bytes <= 512
                && !string.IsNullOrWhiteSpace(composer.value)
                && owner.Peers.AllowedChannels.Contains(channel.value)
                && (channel.value != "direct" || RecipientId().Length > 0));
            receipt.text = bytes + "/512 bytes · ⌘/Ctrl+Enter";
        }
        private void Send()
        {
            // Re-checks first, so the keyboard shortcut obeys the same rules as the button.
            UpdateSend();
            if (!send.enabledSelf) return;
            string correlation = Guid.NewGuid().ToString("N");
            var draft = new SendMessageCommand {
                MatchId = owner.Peers.MatchId, ChannelId = channel.value,
                RecipientActorId = channel.value == "direct" ? RecipientId() : "",
                Text = composer.value, CorrelationId = correlation, TtlMs = 300000,
                Sensitive = !social && sensitive.value,
                TaskId = !social ? (preparedScope.Length > 0 ? preparedScope : owner.TaskState.TaskId) : ""
            };
            // On failure the draft stays in the composer and nothing is tracked.
            if (!owner.Submit(draft)) { ArenaUI.Toast("Message could not be submitted."); return; }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            sent.Add(new Outgoing { Correlation = correlation, Text = draft.Text,
                Channel = draft.ChannelId, Recipient = draft.RecipientActorId,
                SentAtUnixMs = now, ExpiresAt = now + draft.TtlMs });
            while (sent.Count > 16) sent.RemoveAt(0);
            composer.value = "";
            preparedScope = "";
            composer.Focus();
            ToBottom();
        }
        /// <summary>
        /// Acts only on delivery results whose correlation is still tracked. Acceptance time is
        /// taken only from the ServerAccepted stage, and any unlisted stage resets the status to
        /// "Pending".
        /// </summary>
        private void OnEvent(IMessage payload)
        {
            if (payload is not MessageDeliveryResultEvent receiptEvent) return;
            var message = sent.FirstOrDefault(s => s.Correlation == receiptEvent.CorrelationId);
            if (message == null) return;
            if (receiptEvent.Stage == MessageDeliveryStage.ServerAccepted
                && receiptEvent.ServerUnixMs > 0)
                message.AcceptedAtUnixMs = receiptEvent.ServerUnixMs;
            if (receiptEvent.MessageId.Length > 0)
                message.MessageId = receiptEvent.MessageId;
            message.Status = receiptEvent.Stage switch
            {
                MessageDeliveryStage.ServerAccepted => "Server accepted",
                MessageDeliveryStage.ClientReceived => "Receiving client acknowledged",
                MessageDeliveryStage.Rejected => "Rejected: " + receiptEvent.ReasonCode,
                _ => "Pending"
            };
        }
        private void ToBottom() => ScheduleScroll(0f, true);
        /// <summary>
        /// Bumping the revision turns an already queued callback into a no-op even if Pause does
        /// not stop it.
        /// </summary>
        private void CancelPendingScroll()
        {
            scrollRevision++;
            pendingScroll?.Pause();
            pendingScroll = null;
        }
        /// <summary>
        /// Runs 30 ms later and cancels any earlier pending scroll first. When bottom is true,
        /// position is ignored and the newer button is hidden.
        /// </summary>
        private void ScheduleScroll(float position, bool bottom)
        {
            CancelPendingScroll();
            long revision = scrollRevision;
            pendingScroll = log.schedule.Execute(() =>
            {
                if (disposed || revision != scrollRevision) return;
                log.verticalScroller.value = bottom
                    ? log.verticalScroller.highValue : position;
                if (bottom) ArenaUI.Show(newer, false);
                pendingScroll = null;
            });
            pendingScroll.ExecuteLater(30);
        }
        /// <summary>
        /// Read by scheduled scroll callbacks that may fire after Dispose.
        /// </summary>
        private bool disposed;
        public void Dispose()
        {
            disposed = true;
            CancelPendingScroll();
            owner.PermittedEvent -= OnEvent;
            Root.RemoveFromHierarchy();
            sent.Clear();
        }
    }
}
