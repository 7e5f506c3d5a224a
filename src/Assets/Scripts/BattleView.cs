/*
 * Presents the session's match state in LateUpdate each frame. Any phase change, or losing the
 * state, destroys every unit view and effect and refocuses the camera. During Battle and Finished
 * it mirrors fighters and spawns attack effects and sounds for the watched lane. In other phases
 * it shows the watched seat's army on the formation grid. Views are keyed by unit id and are
 * destroyed once an id is no longer presented. The same pass drives the smoothed orbit camera.
 * During preparation, CameraInput turns clicks and drags on the local player's grid into move and
 * buy commands sent through the session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torralia
{
    public sealed class BattleView : MonoBehaviour
    {
        [SerializeField] private GameSession session;
        [SerializeField] private Camera worldCamera;
        [SerializeField] private GameObject warriorPrefab;
        [SerializeField] private Material allyMaterial,enemyMaterial,goldMaterial;
        /// <summary>
        /// Holds the rank each view was built with. When Show sees a different rank, it destroys
        /// and rebuilds the view so the model matches.
        /// </summary>
        private readonly Dictionary<int,int> visualRanks=new Dictionary<int,int>();
        /// <summary>
        /// Maps each id to its view. Army ids and fighter ids share this map, which is emptied on
        /// every phase change.
        /// </summary>
        private readonly Dictionary<int,UnitView> views=new Dictionary<int,UnitView>();
        /// <summary>
        /// Holds the ids that Show presented this frame. Views whose ids are missing from it are
        /// destroyed at the end of LateUpdate.
        /// </summary>
        private readonly HashSet<int> current=new HashSet<int>();
        /// <summary>
        /// A reused scratch list, so views can be removed without changing the dictionary while
        /// iterating over it.
        /// </summary>
        private readonly List<int> remove=new List<int>();
        private readonly List<GameObject> arenas=new List<GameObject>();
        private readonly List<BattlefieldTheme> themes=new List<BattlefieldTheme>();
        /// <summary>
        /// pressedId is -1 while no army unit is held by the pointer.
        /// </summary>
        private float zoom=18, tilt=48,fieldOfView=38; private int pressedId=-1;
        private TorraliaHud hud; private CampView camp; private BattleAudio battleAudio;
        private Vector2 pressPosition,previousPointer;
        /// <summary>
        /// wasOrbiting makes the first orbiting frame use a zero delta, so the camera does not jump
        /// by the distance the pointer moved before orbiting.
        /// </summary>
        private bool wasOrbiting,dragging;
        private GameObject cellMarker; private Material markerMaterial; private Transform effects;
        // -1 means no phase has been presented yet.
        private MatchPhase previousPhase=(MatchPhase)(-1);
        private Vector3 focus;
        private float yaw;
        public int SelectedId{get;private set;}=-1;
        public int PurchaseKind{get;set;}=-1;
        public int WatchedSeat{get;private set;}
        public int HireColumn{get;private set;}=-1;
        public int HireRow{get;private set;}=-1;
        public bool Hiring=>CanBuild && HireColumn>=0;
        /// <summary>
        /// Building needs the preparation phase, the local seat being watched, lives remaining, and
        /// that seat not being cleared.
        /// </summary>
        public bool CanBuild=>session.State!=null && session.State.phase==MatchPhase.Preparation &&
            WatchedSeat==session.Seat && session.State.players[session.Seat].lives>0 && !session.State.players[session.Seat].cleared;
        public float Tilt{get{return tilt;}set{tilt=Mathf.Clamp(value,30f,65f);}}
        /// <summary>
        /// Wraps yaw into [-180,180). For example, 190 becomes Repeat(370,360)-180, which is -170.
        /// </summary>
        public float Yaw{get{return yaw;}set{yaw=Mathf.Repeat(value+180f,360f)-180f;}}
        public float FieldOfView{get{return fieldOfView;}set{fieldOfView=Mathf.Clamp(value,28f,55f);}}
        public float Zoom{get{return zoom;}set{zoom=Mathf.Clamp(value,10f,32f);}}
        public Camera WorldCamera=>worldCamera;
        public int VisibleUnitCount=>views.Count;
        public float RenderedMovement{get{float value=0; foreach(UnitView view in views.Values) value+=view.TotalMovement; return value;}}

        public void Configure(GameSession s,Camera c,GameObject prefab,Material ally,Material enemy,Material gold)
        {
            session=s; worldCamera=c; warriorPrefab=prefab; allyMaterial=ally; enemyMaterial=enemy; goldMaterial=gold;
        }

        /// <summary>
        /// Seat 4 gives column 1 and row 1, so its origin is (40,0,68).
        /// </summary>
        public static Vector3 LaneOrigin(int seat)
        {
            // Three arenas per row.
            return new Vector3((seat%3)*40f,0,(seat/3)*68f);
        }

        /// <summary>
        /// Cells are 2 units apart. Column 0 sits at x=-7 and column 3 at x=-1. Row 0 sits at z=-74
        /// and row 2 at z=-78, behind the lane origin. CameraInput inverts this mapping.
        /// </summary>
        public static Vector3 FormationPoint(int column,int row)
        {
            return new Vector3(column*2-7,0,-74-row*2);
        }

        private void Awake()
        {
            hud=GetComponent<TorraliaHud>();
            camp=GetComponent<CampView>();
            battleAudio=GetComponent<BattleAudio>();
            // The setters clamp stored values, so an out-of-range preference is pulled back into
            // its allowed range.
            Tilt=PlayerPrefs.GetFloat("Torralia.Camera.Tilt",48f);
            Zoom=PlayerPrefs.GetFloat("Torralia.Camera.Zoom",18f);
            Yaw=PlayerPrefs.GetFloat("Torralia.Camera.Yaw",0f);
            FieldOfView=PlayerPrefs.GetFloat("Torralia.Camera.Fov",38f);
            worldCamera.orthographic=false; worldCamera.fieldOfView=FieldOfView;
            effects=new GameObject("Transient battle effects").transform; effects.SetParent(transform,false);
            // Arenas are collected in child order, and that order is assumed to match player
            // indices for the themes and for the arena count.
            for(int i=0;i<transform.childCount;i++) if(transform.GetChild(i).name.StartsWith("Arena ")) arenas.Add(transform.GetChild(i).gameObject);
            foreach(GameObject arena in arenas) themes.Add(arena.GetComponent<BattlefieldTheme>());
            cellMarker=GameObject.CreatePrimitive(PrimitiveType.Cube); cellMarker.name="Formation cursor";
            Object.Destroy(cellMarker.GetComponent<Collider>()); cellMarker.transform.localScale=new Vector3(1.9f,.025f,1.9f);
            markerMaterial=new Material(Shader.Find("Sprites/Default"));
            cellMarker.GetComponent<Renderer>().sharedMaterial=markerMaterial; cellMarker.SetActive(false);
        }

        /// <summary>
        /// With no state, any seat is accepted. In battle the camera focuses on the lane that seat
        /// fights in. In preparation it moves 76 units back, toward the formation grid.
        /// </summary>
        public void Watch(int seat)
        {
            // Ignore seats outside the current match.
            if(session.State!=null && (seat<0 || seat>=session.State.players.Count)) return;
            CancelPlacement();SelectedId=-1;
            WatchedSeat=seat; focus=LaneOrigin(session.State!=null && session.State.phase==MatchPhase.Battle?MatchSimulation.BattleLane(session.State,seat):seat)+Vector3.back*(session.State!=null && session.State.phase==MatchPhase.Preparation?76:0);
        }

        /// <summary>
        /// These defaults match the fallbacks that Awake uses for missing preferences.
        /// </summary>
        public void ResetCamera(){Tilt=48;Yaw=0;Zoom=18;FieldOfView=38;Watch(session.Seat);}
        public void ClearSelection(){CancelPlacement();SelectedId=-1;}

        public void SaveCamera()
        {
            PlayerPrefs.SetFloat("Torralia.Camera.Tilt",Tilt);PlayerPrefs.SetFloat("Torralia.Camera.Zoom",Zoom);
            PlayerPrefs.SetFloat("Torralia.Camera.Yaw",Yaw);PlayerPrefs.SetFloat("Torralia.Camera.Fov",FieldOfView);PlayerPrefs.Save();
        }

        /// <summary>
        /// Called from many paths, so it has to be safe to repeat. It releases the dragged unit's
        /// view, clears the hire cell and purchase kind, and hides the cursor.
        /// </summary>
        public void CancelPlacement()
        {
            if(pressedId>=0 && views.TryGetValue(pressedId,out var unit)) unit.SetDrag(false,Vector3.zero);
            pressedId=-1;dragging=false;HireColumn=HireRow=-1;PurchaseKind=-1;if(cellMarker!=null)cellMarker.SetActive(false);
        }

        private void LateUpdate()
        {
            var state=session.State;
            if(state==null || state.phase!=previousPhase)
            {
                CancelPlacement();SelectedId=-1;
                foreach(UnitView unit in views.Values) Object.Destroy(unit.gameObject);
                foreach(Transform effect in effects) Object.Destroy(effect.gameObject);
                // Losing the state stores -1, so the next state that arrives triggers this reset
                // again.
                views.Clear();visualRanks.Clear();previousPhase=state==null?(MatchPhase)(-1):state.phase;
                // Preparation returns to the player's own seat; battle watches the watched seat's lane.
                if(state!=null && state.phase==MatchPhase.Preparation) Watch(session.Seat);
                if(state!=null && state.phase==MatchPhase.Battle) focus=LaneOrigin(MatchSimulation.BattleLane(state,WatchedSeat));
            }
            // Versus and duel matches show teamSize arenas. Other modes show one per player, and
            // with no state a single arena is shown.
            int playerArenaCount=state==null?1:state.mode==GameMode.Versus || state.duel?state.teamSize:state.players.Count;
            // All arenas are hidden during preparation.
            for(int i=0;i<arenas.Count;i++) arenas[i].SetActive(i<playerArenaCount && (state==null||state.phase!=MatchPhase.Preparation));
            if(camp!=null) camp.Present(state,WatchedSeat);
            // Themes are indexed by player index and track each player's level.
            if(state!=null) for(int i=0;i<state.players.Count && i<themes.Count;i++) if(themes[i]!=null) themes[i].Present(state.players[i].level);
            current.Clear();
            if(state!=null)
            {
                // Any other phase shows only the watched seat's army. Each unit gets full health
                // scaled by rank, so health 100 at rank 2 gives 100*230/100=230.
                if(state.phase==MatchPhase.Battle || state.phase==MatchPhase.Finished)
                {
                    // Simulation coordinates are in hundredths of a world unit. Fighters owned by
                    // a seat, or on team 0, use player unit models.
                    foreach(Fighter unit in state.fighters) Show(unit.id,unit.kind,unit.lane,new Vector3(unit.x*.01f,0,unit.z*.01f),unit.team,unit.hp,unit.maxHp,unit.rank,false,unit.ownerSeat>=0 || unit.team==0);
                    foreach(Fighter f in state.fighters)
                        if(views.TryGetValue(f.id,out UnitView view) && f.hp>0 && views.TryGetValue(f.target,out UnitView target))
                        {
                            view.Face(target.transform.position);
                            // Effects fire only when the view's Attack call returns true and the
                            // attack began fewer than 8 ticks ago.
                            if(view.Attack(f.attackTick) && state.tick-f.attackTick<8)
                            {
                                Fighter enemy=state.fighters.Find(x=>x.id==f.target);
                                // A target on the fighter's own team means the action is a heal,
                                // which changes the effect style.
                                bool enemyHeal=enemy!=null && enemy.team==f.team;
                                UnitSpec source=f.ownerSeat>=0 || f.team==0?session.Units[f.kind]:null;
                                // Fighters outside player units use the enemy id and Human race.
                                // Their role is 2 for healers, 1 for range above 300, and 0
                                // otherwise.
                                CombatStyle style=CombatStyle.For(source!=null?source.id:session.Enemies[f.kind].id,source!=null?source.race:Race.Human,source!=null?source.animationRole:(f.heal>0?2:(f.range>300?1:0)),enemyHeal);
                                // Only the watched lane spawns effects and plays attack audio.
                                if(f.lane==MatchSimulation.BattleLane(state,WatchedSeat))
                                {
                                    CombatEffect.Spawn(view.AimPoint,target.AimPoint,style,enemyHeal,effects);
                                    if(battleAudio!=null) battleAudio.PlayAttack(style,f.id);
                                }
                            }
                        }
                }
                else foreach(PlayerState player in state.players) foreach(ArmyUnit unit in player.army)
                    if(player.seat==WatchedSeat){int max=session.Units[unit.kind].health*(100+unit.rank*65)/100;Show(unit.id,unit.kind,player.seat,FormationPoint(unit.column,unit.row),0,max,max,unit.rank,true,true);}
            }
            remove.Clear();
            foreach(var pair in views) if(!current.Contains(pair.Key)) remove.Add(pair.Key);
            // Drops views that no fighter or army unit presented this frame.
            foreach(int id in remove){Object.Destroy(views[id].gameObject);views.Remove(id);visualRanks.Remove(id);}
            CameraInput();
            Quaternion rotation=Quaternion.Euler(Tilt,yaw,0);
            worldCamera.orthographic=false;
            // The factor 1-exp(-10·dt) keeps smoothing independent of frame rate. At 60 fps it is
            // about .154 per frame.
            worldCamera.fieldOfView=Mathf.Lerp(worldCamera.fieldOfView,FieldOfView,1-Mathf.Exp(-Time.unscaledDeltaTime*10));
            // The distance puts zoom units between the focus and the top of the view. At zoom 18
            // and 38°, tan(19°)≈.344, giving about 52 units.
            float distance=zoom/Mathf.Tan(worldCamera.fieldOfView*.5f*Mathf.Deg2Rad);
            worldCamera.transform.rotation=Quaternion.Slerp(worldCamera.transform.rotation,rotation,1-Mathf.Exp(-Time.unscaledDeltaTime*10));
            worldCamera.transform.position=Vector3.Lerp(worldCamera.transform.position,focus+rotation*new Vector3(0,0,-distance),1-Mathf.Exp(-Time.unscaledDeltaTime*10));
        }

        /// <summary>
        /// Show marks the id as current, rebuilds the view if the rank changed, creates a missing
        /// view, then updates its position, health and selection every frame.
        /// </summary>
        private void Show(int id,int kind,int lane,Vector3 point,int team,int hp,int maxHp,int rank,bool prep,bool playerModel=true)
        {
            current.Add(id);
            if(visualRanks.TryGetValue(id,out int oldRank) && oldRank!=rank && views.TryGetValue(id,out UnitView old)){Object.Destroy(old.gameObject);views.Remove(id);visualRanks.Remove(id);}
            if(!views.TryGetValue(id,out UnitView view))
            {
                GameObject objectInstance=new GameObject("Unit "+id);
                objectInstance.transform.SetParent(transform,false);
                objectInstance.transform.position=LaneOrigin(lane)+point;
                // In team modes, colours follow the local player's team rather than the raw team index.
                int display=!prep && session.State.mode!=GameMode.Expedition
                         && (session.State.mode==GameMode.Versus || session.State.duel)
                    ?(team!=session.State.players[session.Seat].teamId?1:0):team;
                view=objectInstance.AddComponent<UnitView>();
                // Enemies pick animation role 1 when their range is above 300, and 0 otherwise.
                view.Initialize(playerModel?session.Units[kind].animationRole:(session.Enemies[kind].range>300?1:0),display,
                    playerModel?FactionVisuals.Prefab(session.Units[kind],rank,warriorPrefab):FactionVisuals.EnemyPrefab(session.Enemies[kind].visual,warriorPrefab),display==0?allyMaterial:enemyMaterial,goldMaterial);
                view.SetLabel(worldCamera,playerModel?FactionCatalog.UnitName(session.Units[kind],rank):session.Enemies[kind].name,id);
                views.Add(id,view);visualRanks[id]=rank;
                // Team-0 units get a portal effect only when their view is created during battle,
                // not when it is refreshed.
                if(!prep && team==0) PortalEffect.Spawn(objectInstance.transform.position,effects);
            }
            view.Present(LaneOrigin(lane)+point,hp,maxHp,-100,0,rank,id==SelectedId,prep);
        }

        private void CameraInput()
        {
            // An open modal or a missing state drops orbiting and any placement in progress.
            if(session.State==null || (hud!=null && hud.ModalOpen)){wasOrbiting=false;CancelPlacement();return;}
            if(Input.GetMouseButtonDown(1)) CancelPlacement();
            Vector2 pointer=Input.mousePosition;
            Vector2 uiPointer=TorraliaHud.ScreenToUi(pointer);
            bool blocked=hud!=null && hud.BlocksWorld(uiPointer);
            bool orbit=Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl)||Input.GetMouseButton(2);
            // The delta is zero on the first orbiting frame.
            Vector2 delta=wasOrbiting?pointer-previousPointer:Vector2.zero;
            previousPointer=pointer;wasOrbiting=orbit && !blocked;
            if(!blocked)
            {
                Zoom-=Input.mouseScrollDelta.y*1.2f;
                // Dragging the full screen height turns yaw by 180° or tilt by 120°.
                if(orbit){Yaw+=delta.x/Screen.height*180f;Tilt-=delta.y/Screen.height*120f;}
            }
            // Panning follows the current yaw on the ground plane at 18 units per second. It uses
            // unscaled time, so it still works when game time is paused.
            Vector3 forward=Quaternion.Euler(0,yaw,0)*Vector3.forward,side=Quaternion.Euler(0,yaw,0)*Vector3.right;
            if(Input.GetKey(KeyCode.W)||Input.GetKey(KeyCode.UpArrow)) focus+=forward*Time.unscaledDeltaTime*18;
            if(Input.GetKey(KeyCode.S)||Input.GetKey(KeyCode.DownArrow)) focus-=forward*Time.unscaledDeltaTime*18;
            if(Input.GetKey(KeyCode.A)||Input.GetKey(KeyCode.LeftArrow)) focus-=side*Time.unscaledDeltaTime*18;
            if(Input.GetKey(KeyCode.D)||Input.GetKey(KeyCode.RightArrow)) focus+=side*Time.unscaledDeltaTime*18;
            if(Input.GetKey(KeyCode.Q)) yaw-=Time.unscaledDeltaTime*45;
            if(Input.GetKey(KeyCode.E)) yaw+=Time.unscaledDeltaTime*45;
            if(Input.GetKeyDown(KeyCode.H)) Watch(session.Seat);
            if(Input.GetKeyDown(KeyCode.Space) && CanBuild) session.Send(new GameCommand{action="ready"});
            Vector3 origin=LaneOrigin(session.State.phase==MatchPhase.Battle?MatchSimulation.BattleLane(session.State,WatchedSeat):WatchedSeat)+(session.State.phase==MatchPhase.Preparation?Vector3.back*76:Vector3.zero);
            // Focus is clamped to ±12 in x and ±23 in z around the same origin that Watch uses.
            focus.x=Mathf.Clamp(focus.x,origin.x-12,origin.x+12);focus.z=Mathf.Clamp(focus.z,origin.z-23,origin.z+23);
            if(orbit){CancelPlacement();return;}
            // Outside building, a left click only selects a fighter.
            if(!CanBuild)
            {
                CancelPlacement();
                if(!blocked)
                {
                    if(Input.GetMouseButtonDown(0)) SelectCombatant(pointer);
                }
                return;
            }
            Ray ray=worldCamera.ScreenPointToRay(pointer);
            // Hits the y=0 ground plane. A ray parallel to it skips placement for this frame.
            if(!new Plane(Vector3.up,Vector3.zero).Raycast(ray,out float distance)) return;
            Vector3 hit=ray.GetPoint(distance),local=hit-LaneOrigin(session.Seat);
            // This inverts FormationPoint and rounds to the nearest cell. local.x=-1 gives column
            // 3, and local.z=-78 gives row 2.
            int col=Mathf.RoundToInt((local.x+7)/2),row=Mathf.RoundToInt((-local.z-74)/2);
            bool free=MatchSimulation.CellFree(session.State.players[session.Seat],col,row,pressedId);
            if(!blocked && Input.GetMouseButtonDown(0)) BeginPointer(pointer,col,row,hit);
            // A press becomes a drag once the pointer moves more than 7 pixels, and it stays a
            // drag until release.
            if(pressedId>=0 && Input.GetMouseButton(0) && (dragging || Vector2.Distance(pointer,pressPosition)>7)) {dragging=true;if(views.TryGetValue(pressedId,out UnitView unit))unit.SetDrag(true,hit);}
            if(Input.GetMouseButtonUp(0) && pressedId>=0)
            {
                // The id is copied before CancelPlacement resets pressedId. A release sends a move
                // only after a real drag, over no UI, onto a free cell, so a plain click only
                // selects.
                int id=pressedId; bool move=dragging && !blocked && free;CancelPlacement();
                if(move) session.Send(new GameCommand{action="move",unitId=id,column=col,row=row});
            }
            // Green marks a free hovered cell or the chosen hire cell. Red marks an in-grid cell
            // that a dragged unit cannot occupy.
            if((!blocked && free) || Hiring)
            {
                cellMarker.SetActive(true);
                cellMarker.transform.position=LaneOrigin(session.Seat)+FormationPoint(Hiring?HireColumn:col,Hiring?HireRow:row)+Vector3.up*.12f;
                markerMaterial.color=new Color(.15f,.9f,.65f,.35f);
            }
            else if(dragging && !blocked && col>=0 && col<MatchSimulation.Columns && row>=0 && row<MatchSimulation.Rows)
            {
                cellMarker.SetActive(true);
                cellMarker.transform.position=LaneOrigin(session.Seat)+FormationPoint(col,row)+Vector3.up*.12f;
                markerMaterial.color=new Color(1f,.2f,.15f,.5f);
            }
            else cellMarker.SetActive(false);
        }

        /// <summary>
        /// Only fighters on the watched lane can be picked. The first hit in fighter order wins,
        /// and a miss clears the selection.
        /// </summary>
        public void SelectCombatant(Vector2 screen)
        {
            SelectedId=-1;
            if(session.State==null) return;
            foreach(Fighter unit in session.State.fighters)
                if(unit.lane==MatchSimulation.BattleLane(session.State,WatchedSeat) && views.TryGetValue(unit.id,out UnitView view) && view.HitTest(screen))
                {SelectedId=unit.id;return;}
        }

        /// <summary>
        /// The screen hit test on unit views is tried before the grid cell, so a unit can be picked
        /// even when the pointer lands on a neighbouring cell.
        /// </summary>
        public void BeginPointer(Vector2 screen,int col,int row,Vector3 point)
        {
            // Occupied cells pick up their unit; empty cells become hire targets.
            if(!CanBuild) return;
            CancelPlacement();SelectedId=-1;PlayerState player=session.State.players[session.Seat];
            foreach(ArmyUnit unit in player.army) if(views.TryGetValue(unit.id,out UnitView view) && view.HitTest(screen))
            {SelectedId=unit.id;break;}
            if(SelectedId<0) foreach(ArmyUnit unit in player.army) if(unit.column==col && unit.row==row){SelectedId=unit.id;break;}
            if(SelectedId>=0){pressedId=SelectedId;pressPosition=screen;return;}
            if(MatchSimulation.CellFree(player,col,row,-1)){HireColumn=col;HireRow=row;}
        }

        /// <summary>
        /// Clears the hire cell after sending, but leaves PurchaseKind unchanged.
        /// </summary>
        public void Hire(int kind)
        {
            if(!Hiring) return;
            session.Send(new GameCommand{action="buy",kind=kind,column=HireColumn,row=HireRow});
            HireColumn=HireRow=-1;
        }

        /// <summary>
        /// Scans row by row, starting at row 0 and column 0, and buys into the first free cell.
        /// Nothing is sent when the grid is full.
        /// </summary>
        public void BuyFirstFree(int kind)
        {
            if(!CanBuild) return;
            PlayerState player=session.State.players[session.Seat];
            for(int row=0;row<MatchSimulation.Rows;row++)for(int col=0;col<MatchSimulation.Columns;col++)
                if(MatchSimulation.CellFree(player,col,row,-1)){session.Send(new GameCommand{action="buy",kind=kind,column=col,row=row});return;}
        }

        // Losing focus cancels placement and saves camera preferences.
        private void OnApplicationFocus(bool focused){if(!focused){CancelPlacement();SaveCamera();}}
        private void OnApplicationQuit(){SaveCamera();}
        /// <summary>
        /// The cursor and its material were created in Awake and belong to this component.
        /// </summary>
        private void OnDestroy(){if(cellMarker!=null)Object.Destroy(cellMarker);if(markerMaterial!=null)Object.Destroy(markerMaterial);}
    }
}
