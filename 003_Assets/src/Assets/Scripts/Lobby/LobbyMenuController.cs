/*
 * Runs the lobby screen. LobbyMenuController turns view events into LobbyApiClient calls and
 * MatchSession connects. LobbyMenuView builds the UI Toolkit layout and, every frame, mirrors its
 * public fields into the widgets. The two share only the view's public fields and events: the
 * controller writes Status, Busy, Rooms and the resume fields, and the view raises events when
 * buttons are pressed. Creating a room chains create, polling until the lobby leaves Starting,
 * join, and session.Connect. The session's Connected and Disconnected events then hide or show the
 * menu, while the Busy, refreshing and rematching flags keep coroutines from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Actor.Contracts;
using Actor.Networking;
using Actor.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.Lobby
{
    /// <summary>
    /// Orbital-observatory room picker for QuabeTra.
    /// </summary>
    public sealed class LobbyMenuController : MonoBehaviour
    {
        /// <summary>
        /// All three must be assigned in the inspector, because Awake dereferences each of them.
        /// </summary>
        [SerializeField] LobbyClientSettings settings; [SerializeField] LobbyMenuView view; [SerializeField] MatchSession session;
        /// <summary>
        /// refreshing stops overlapping list requests. rematching marks a running CreateFreshRound:
        /// it blocks Create and JoinRoom and keeps Busy set across the disconnect.
        /// </summary>
        LobbyApiClient api; bool refreshing; bool rematching;

        void Awake()
        {
            api=new LobbyApiClient(settings); view.PlayerName=PlayerPrefs.GetString("Actor.PlayerName","Player");
            // Every subscription here has a matching removal in OnDestroy, so adding a handler
            // means removing it there too.
            view.RefreshRequested+=Refresh; view.CreateRequested+=Create; view.JoinRequested+=JoinRoom; view.DisconnectRequested+=session.Disconnect; view.FreshRoundRequested+=FreshRound; view.ResumeRequested+=session.ResumeConnection;
            session.Connected+=OnConnected; session.Disconnected+=OnDisconnected;
        }
        void Update()
        {
            view.ResumeAvailable=session.CanResume; view.ResumeBusy=session.IsResuming;
            // Rounds the remaining milliseconds up to whole seconds. For example, 1001 ms gives
            // (1001+999)/1000 = 2, while 0 ms or an expired credential gives 0.
            view.ResumeCredentialSeconds=Math.Max(0,(session.ResumeExpiresAtUnixMs-DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+999)/1000);
        }

        /// <summary>
        /// Loops for the component's lifetime on real time, so timeScale does not affect it.
        /// Refreshes are skipped while the menu is hidden, busy or already refreshing, and they run
        /// with showStatus false so failures stay silent.
        /// </summary>
        IEnumerator Start()
        {
            while(true)
            {
                if(view.Visible&&!view.Busy&&!refreshing)StartCoroutine(RefreshRooms(false));
                yield return new WaitForSecondsRealtime(settings.refreshInterval);
            }
        }

        public void Refresh(){if(!refreshing)StartCoroutine(RefreshRooms(true));}
        IEnumerator RefreshRooms(bool showStatus)
        {
            // The flag is cleared only after List has finished through either its success or its
            // failure callback.
            refreshing=true;
            yield return api.List(list=>
            {
                // A reply without a lobbies array becomes an empty list, so the view shows its "No
                // open expeditions." text.
                view.Rooms=list.lobbies??Array.Empty<LobbyInfo>();
                // The status is replaced only on a manual refresh or while the initial placeholder
                // still shows, so background refreshes never overwrite messages such as a
                // disconnect reason.
                if(!view.Busy&&(showStatus||view.Status=="Fetching rooms…"))view.Status="Choose an expedition or create one. Move with WASD or arrow keys in the game.";
            },
            error=>{if(!view.Busy&&showStatus)view.Status=error;});
            refreshing=false;
        }

        public void Create()
        {
            if(view.Busy||rematching||session.IsResuming||session.IsReturningToLobby||!ValidatePlayerName())return;
            StartCoroutine(CreateAndJoin(false));
        }

        IEnumerator CreateAndJoin(bool waitForCapacity=false)
        {
            view.Busy=true; view.Status="Creating room…"; LobbyInfo lobby=null; string error=null;
            // This is the overall budget for capacity retries, measured on the real-time clock.
            double capacityDeadline=Time.realtimeSinceStartupAsDouble+75;
            while(true)
            {
                string code=null;
                // Resetting error and code on each attempt keeps a previous attempt's failure from
                // being read as current.
                error=null;
                yield return api.Create(view.NewRoomName,value=>lobby=value,message=>error=message,view.GameMode,value=>code=value);
                // A retry happens only for a fresh-round create (waitForCapacity) whose failure
                // code is server_capacity_reached, before the deadline. A failure checked at 74 s
                // still waits 8 s and tries once more.
                if(lobby!=null||!waitForCapacity||code!="server_capacity_reached"||Time.realtimeSinceStartupAsDouble>=capacityDeadline)break;
                view.Status="Waiting for a server slot for the next expedition…";
                yield return new WaitForSecondsRealtime(8f);
            }
            if(lobby==null){Fail(error);yield break;}
            // Fills the code field so the player can rejoin the new room by code.
            view.DirectRoomCode=lobby.roomCode;
            float deadline=Time.realtimeSinceStartup+55f;
            // Polls once per second for up to 55 s. A Get failure aborts at once, and a lobby
            // still Starting at the deadline is rejected below.
            while(lobby.status=="Starting"&&Time.realtimeSinceStartup<deadline)
            {
                view.Status="Room "+lobby.roomCode+" is starting…";
                yield return new WaitForSecondsRealtime(1f);
                yield return api.Get(lobby.roomCode,value=>lobby=value,message=>error=message);
                if(error!=null){Fail(error);yield break;}
            }
            if(lobby.status!="Ready"&&lobby.status!="Running"){Fail("The game server did not become ready. Please try again.");yield break;}
            // Busy stays true through the join and is cleared by OnConnected or Fail.
            yield return Join(lobby.roomCode);
        }

        public void JoinRoom(string roomCode)
        {
            if(view.Busy||rematching||session.IsResuming||session.IsReturningToLobby||!ValidatePlayerName())return;
            // The length is checked after trimming, matching the trim that LobbyApiClient applies
            // before sending.
            if(string.IsNullOrWhiteSpace(roomCode)||roomCode.Trim().Length!=6)
            {view.Status="Enter a six-character room code.";return;}
            StartCoroutine(Join(roomCode));
        }

        IEnumerator Join(string roomCode)
        {
            view.Busy=true; view.Status="Connecting to "+roomCode+"…"; JoinInfo admission=null; string error=null;
            yield return api.Join(roomCode,view.PlayerName,value=>admission=value,message=>error=message);
            if(admission==null){Fail(error);yield break;}
            // When Connect succeeds, Busy stays set until the session raises Connected or
            // Disconnected.
            try{session.Connect(admission);}catch(InvalidOperationException e){Fail(e.Message);}
        }

        void FreshRound()
        {
            // Unlike Create and JoinRoom, this does not check view.Busy or validate the player
            // name.
            if(rematching||session.IsResuming||session.IsReturningToLobby)return;
            StartCoroutine(CreateFreshRound());
        }
        IEnumerator CreateFreshRound()
        {
            rematching=true;
            session.Disconnect(); view.Status="Leaving the completed expedition…";
            // Wait until the previous network session has fully shut down.
            double deadline=Time.realtimeSinceStartupAsDouble+15;
            while((session.IsReturningToLobby||NetworkManager.Singleton!=null&&NetworkManager.Singleton.IsListening)&&Time.realtimeSinceStartupAsDouble<deadline)yield return null;
            if(session.IsReturningToLobby||NetworkManager.Singleton!=null&&NetworkManager.Singleton.IsListening)
            {rematching=false;Fail("Could not finish disconnecting. Return to rooms before creating the next expedition.");yield break;}
            // OnDisconnected left Busy true while rematching, so it is cleared here and
            // CreateAndJoin sets it again.
            view.Busy=false;
            // The next round is always social deduction, and CreateAndJoin(true) retries while the
            // servers are at capacity.
            view.GameMode="SocialDeduction"; view.NewRoomName="Next expedition";
            yield return CreateAndJoin(true);
            // rematching is cleared whether CreateAndJoin succeeded or failed.
            rematching=false;
        }

        bool ValidatePlayerName()
        {
            // The trimmed name is written back, so the field shows exactly what gets validated and
            // sent.
            view.PlayerName=view.PlayerName.Trim();
            if(!JoinTicketCodec.IsPlayerNameValid(view.PlayerName))
            {view.Status="Use 2–24 letters, numbers, spaces, dots, underscores or hyphens for your name.";return false;}
            // The name is saved only in interactive runs without --auto-room, so automated clients
            // leave the stored name alone.
            if(!Application.isBatchMode&&Array.IndexOf(Environment.GetCommandLineArgs(),"--auto-room")<0){PlayerPrefs.SetString("Actor.PlayerName",view.PlayerName);PlayerPrefs.Save();}
            return true;
        }
        /// <summary>
        /// Clearing Rooms also empties the hidden list until the next refresh.
        /// </summary>
        void OnConnected(){view.Busy=false;view.Visible=false;view.ConnectedRoom=session.RoomCode;view.Rooms=Array.Empty<LobbyInfo>();}
        /// <summary>
        /// Busy stays on during a rematch so the controls remain locked. A silent refresh
        /// repopulates the list, and the disconnect reason stays in the status.
        /// </summary>
        void OnDisconnected(string reason){view.Busy=rematching;view.Visible=true;view.Status=reason;if(!refreshing)StartCoroutine(RefreshRooms(false));}
        /// <summary>
        /// A null error, for example from a failed request without a message, falls back to the
        /// generic text.
        /// </summary>
        void Fail(string error){view.Busy=false;view.Status=error??"The request failed. Please try again.";}
        void OnDestroy(){view.RefreshRequested-=Refresh;view.CreateRequested-=Create;view.JoinRequested-=JoinRoom;view.DisconnectRequested-=session.Disconnect;view.FreshRoundRequested-=FreshRound;view.ResumeRequested-=session.ResumeConnection;session.Connected-=OnConnected;session.Disconnected-=OnDisconnected;}
    }

    public sealed class LobbyMenuView : MonoBehaviour
    {
        /// <summary>
        /// GameMode holds the API values "SocialDeduction" or "Sandbox", and the dropdown labels
        /// map onto them.
        /// </summary>
        public string PlayerName="Player",NewRoomName="New expedition",GameMode="SocialDeduction";
        public bool ResumeAvailable,ResumeBusy;public long ResumeCredentialSeconds;
        public string Status="Fetching rooms…",ConnectedRoom="";
        public bool Visible=true,Busy;
        public LobbyInfo[] Rooms=Array.Empty<LobbyInfo>();
        public string DirectRoomCode="";
        /// <summary>
        /// Records the last rendered state of the room list, so the cards are rebuilt only when it
        /// changes.
        /// </summary>
        string roomSignature="";
        VisualElement root,roomList,connection;Label status,connected;TextField name,roomName,roomCode;Button create,join,refresh,resume;VisualElement recovery;DropdownField mode;
        bool tutorialOffered;
        public event Action RefreshRequested,CreateRequested,DisconnectRequested,FreshRoundRequested,ResumeRequested;public event Action<string> JoinRequested;
        public void Leave()
        {
            DisconnectRequested?.Invoke();
        }
        public void RequestFreshRound()
        {
            FreshRoundRequested?.Invoke();
        }

        /// <summary>
        /// Called from Update until it succeeds. If ArenaUI.ScreenLayer is not ready, root stays
        /// null and the next frame tries again.
        /// </summary>
        void Build()
        {
            var ui=ArenaUI.ScreenLayer;if(ui==null)return;
            root=ArenaUI.Element("lobby-backdrop",ui);
            var shell=ArenaUI.Element("lobby-shell",root);

            var mast=ArenaUI.Element("observatory-mast",shell);
            var print=ArenaUI.Element("observatory-print",mast);
            // Ignoring picking keeps the decorative print and its edge from capturing pointer
            // events.
            print.pickingMode=PickingMode.Ignore;
            Texture2D observatory=Resources.Load<Texture2D>("UI/Observatory");
            print.style.backgroundImage=new StyleBackground(observatory);
            var edge=ArenaUI.Element("observatory-print-edge",print);
            edge.pickingMode=PickingMode.Ignore;edge.generateVisualContent+=DrawPrintEdge;
            var caption=ArenaUI.Element("observatory-caption",mast);
            ArenaUI.Text("QuabeTra","observatory-title",caption);
            ArenaUI.Text("Social deduction aboard an orbital observatory.","observatory-subtitle",caption);

            var scroll = new ScrollView();
            shell.Add(scroll);
            var columns=ArenaUI.Element("lobby-columns",scroll);
            var lobby=ArenaUI.Element("lobby-column",columns);
            var head=ArenaUI.Element("row spaced",lobby);

            ArenaUI.Text("Expeditions","heading grow",head);
            refresh=ArenaUI.Button("Refresh",()=>RefreshRequested?.Invoke(),"quiet",head);
            recovery=ArenaUI.Element("participant",lobby);
            ArenaUI.Text("Connection interrupted","body",recovery);
            ArenaUI.Text("Try reconnecting promptly. The server checks the grace period and your original identity.","muted",recovery);
            resume=ArenaUI.Button("Reconnect",()=>ResumeRequested?.Invoke(),"primary",recovery);
            var list = new ScrollView();
            list.AddToClassList("room-list");
            lobby.Add(list);
            roomList=list.contentContainer;
            // Input is upper-cased as it is typed, and the join button enables only at exactly six
            // characters.
            roomCode=ArenaUI.Field("Room code",DirectRoomCode,v=>DirectRoomCode=v.ToUpperInvariant(),6,lobby);
            join=ArenaUI.Button("Join by code",()=>JoinRequested?.Invoke(DirectRoomCode),"",lobby);
            var admission=ArenaUI.Element("lobby-column",columns);
            ArenaUI.Text("Crew manifest","heading",admission);
            name=ArenaUI.Field("Player name",PlayerName,v=>PlayerName=v,24,admission);
            roomName=ArenaUI.Field("Room name",NewRoomName,v=>NewRoomName=v,48,admission);
            mode=new DropdownField("Mode",new List<string>{"Social Deduction · 4–6","Sandbox / Investigation"},GameMode=="SocialDeduction"?0:1);
            mode.AddToClassList("vertical-field");
            // Any label starting with "Social" maps to SocialDeduction, and any other label maps
            // to Sandbox.
            mode.RegisterValueChangedCallback(e=>GameMode=e.newValue.StartsWith("Social")?"SocialDeduction":"Sandbox");
            admission.Add(mode);
            create=ArenaUI.Button("Create room",()=>CreateRequested?.Invoke(),"primary",admission);
            var utility=ArenaUI.Element("row",admission);
            ArenaUI.Button("How to play",ArenaUI.Tutorial,"quiet grow gap",utility);ArenaUI.Button("Settings",ArenaUI.Settings,"quiet grow",utility);
            status=ArenaUI.Text(Status,"muted",shell);

            // The connection bar sits on the HUD layer and shows only while the lobby is hidden.
            connection=ArenaUI.Element("connection-bar",ArenaUI.HudLayer);
            connected=ArenaUI.Text("","eyebrow",connection);
            var tools=ArenaUI.Element("connection-tools",connection);
            ArenaUI.Button("Help",ArenaUI.Tutorial,"quiet",tools);
            ArenaUI.Button("Menu",OpenMenu,"quiet",tools);
        }

        void OpenMenu()
        {
            var m=ArenaUI.OpenModal("Expedition menu");
            if(m==null)return;
            ArenaUI.Text("Room "+ConnectedRoom+" · "+PlayerName,"body",m);
            ArenaUI.Button("Settings",ArenaUI.Settings,"",m);
            ArenaUI.Button("How to play",ArenaUI.Tutorial,"",m);
            // The modal closes before leaving, so it does not linger over the lobby that
            // reappears.
            ArenaUI.Button("Leave room",()=>{ArenaUI.CloseModal();Leave();},"danger",m);
        }
        /// <summary>
        /// Syncs one way, from fields to widgets. SetValueWithoutNotify keeps these writes from
        /// firing the fields' own change callbacks.
        /// </summary>
        void Update()
        {
            if(root==null)Build();if(root==null)return;
            var session=GetComponent<MatchSession>();
            // Broadcast observers get neither the connection bar nor the tutorial prompt.
            bool broadcastObserver=session?.IsBroadcastObserver??false;
            ArenaUI.Show(root,Visible);
            ArenaUI.Show(connection,!Visible&&!broadcastObserver);
            status.text=Status;connected.text="ROOM "+ConnectedRoom+"  ·  "+PlayerName;
            name.SetValueWithoutNotify(PlayerName);roomName.SetValueWithoutNotify(NewRoomName);roomCode.SetValueWithoutNotify(DirectRoomCode);
            mode.SetValueWithoutNotify(GameMode=="SocialDeduction"?"Social Deduction · 4–6":"Sandbox / Investigation");
            // The button reads, for example, "Try reconnect · credential 42s", and it stays
            // disabled while resuming or busy.
            ArenaUI.Show(recovery,ResumeAvailable||ResumeBusy);resume.text=ResumeBusy?"Reconnecting…":"Try reconnect · credential "+ResumeCredentialSeconds+"s";resume.SetEnabled(ResumeAvailable&&!ResumeBusy&&!Busy);
            create.SetEnabled(!Busy && !ResumeBusy);join.SetEnabled(!Busy && !ResumeBusy && DirectRoomCode!=null && DirectRoomCode.Length==6);refresh.SetEnabled(!Busy);name.SetEnabled(!Busy && !ResumeBusy);roomCode.SetEnabled(!Busy && !ResumeBusy);roomName.SetEnabled(!Busy && !ResumeBusy);mode.SetEnabled(!Busy && !ResumeBusy);
            // Busy and ResumeBusy are included because each card's Join button depends on them. A
            // room AB12CD, Ready, with 3 players and named Deck adds "AB12CDReady3Deck", so
            // changes to maxPlayers or gameMode alone do not rebuild the list.
            string signature=Busy+"|"+ResumeBusy+"|"+string.Join("|",Array.ConvertAll(Rooms??Array.Empty<LobbyInfo>(),r=>r.roomCode+r.status+r.currentPlayers+r.displayName));
            if(signature!=roomSignature)
            {
                roomSignature=signature;
                roomList.Clear();
                if(Rooms==null||Rooms.Length==0)ArenaUI.Text("No open expeditions.","muted",roomList);
                foreach(var room in Rooms??Array.Empty<LobbyInfo>())
                {
                    var row=ArenaUI.Element("room-card row",roomList);
                    var details=ArenaUI.Element("grow",row);
                    ArenaUI.Text(room.displayName,"room-name",details);
                    ArenaUI.Text(room.roomCode+" · "+(room.gameMode=="SocialDeduction"?"Social":"Sandbox")+" · "+room.currentPlayers+"/"+room.maxPlayers+" · "+room.status,"muted",details);
                    // Join is offered only for rooms that are Ready or Running.
                    ArenaUI.Button("Join",()=>JoinRequested?.Invoke(room.roomCode),"",row).SetEnabled(!Busy && !ResumeBusy
                        && (room.status=="Ready" || room.status=="Running"));
                }
            }
            // The tutorial is offered once per view lifetime, after the lobby first hides, unless
            // the player has already seen it.
            if(!Visible&&!broadcastObserver&&!tutorialOffered&&PlayerPrefs.GetInt("Arena.TutorialSeen",0)==0)
            {
                tutorialOffered=true;
                ArenaUI.Tutorial();
            }
        }
        /// <summary>
        /// Nulling root makes the next Update after re-enabling rebuild the whole UI.
        /// </summary>
        void OnDisable(){root?.RemoveFromHierarchy();connection?.RemoveFromHierarchy();root=connection=null;}
        void OnDestroy(){OnDisable();}

        /// <summary>
        /// Draws a quad over the content rect that is opaque on its left edge and transparent on
        /// its right, so the tint fades from left to right. Indices 0-1-2 and 2-3-0 form its two
        /// triangles, and an empty rect draws nothing.
        /// </summary>
        static void DrawPrintEdge(MeshGenerationContext context)
        {
            var r=context.visualElement.contentRect;if(r.width<=0f||r.height<=0f)return;
            var opaque=new Color32(6,42,36,255);var clear=new Color32(6,42,36,0);
            var mesh=context.Allocate(4,6);
            mesh.SetNextVertex(new Vertex{position=new Vector3(0,0,Vertex.nearZ),tint=opaque});
            mesh.SetNextVertex(new Vertex{position=new Vector3(r.width,0,Vertex.nearZ),tint=clear});
            mesh.SetNextVertex(new Vertex{position=new Vector3(r.width,r.height,Vertex.nearZ),tint=clear});
            mesh.SetNextVertex(new Vertex{position=new Vector3(0,r.height,Vertex.nearZ),tint=opaque});
            mesh.SetNextIndex(0);mesh.SetNextIndex(1);mesh.SetNextIndex(2);mesh.SetNextIndex(2);mesh.SetNextIndex(3);mesh.SetNextIndex(0);
        }
    }
}
