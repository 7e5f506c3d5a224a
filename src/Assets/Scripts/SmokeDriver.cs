/*
 * Runs an unattended client session from command-line flags and then quits. Start reads the
 * scenario, the output path and the match options, then searches for a match, creates a room,
 * joins a room or starts solo. Update then polls the shared GameSession each frame: it confirms
 * reservations, picks a race, and buys and upgrades units once per preparation round. It also
 * readies after two seconds and saves screenshots. Progress is logged as SMOKE_ lines, and the run
 * exits on timeout, at an expedition checkpoint or when the match finishes.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Torralia
{
    public sealed class SmokeDriver:MonoBehaviour
    {
        /// <summary>
        /// Start and Update use both references without null checks, so they must be set here or in
        /// the inspector before the run begins.
        /// </summary>
        public void Configure(GameSession s,BattleView b){session=s;view=b;}
        /// <summary>
        /// A value of -1 in plannedRound or lastPhase means nothing is planned or logged yet.
        /// requestedRace stays -1 unless the flag gives 0, 1 or 2.
        /// </summary>
        int plannedRound=-1,lastPhase=-1,requestedRace=-1,roundLimit=10,smokeMode=1,smokeSize=1;
        [SerializeField]GameSession session;[SerializeField]BattleView view;
        bool enabledRun,started,captured;string output;
        void Start()
        {
            var args=Environment.GetCommandLineArgs();
            // Without --sf-smoke followed by both a scenario and an output path, the driver stays
            // disabled and Update returns at once. The whole run gets 600 unscaled seconds.
            int index=Array.IndexOf(args,"--sf-smoke");if(index<0||index+2>=args.Length)return;
            enabledRun=true;deadline=Time.unscaledTime+600;
            int mode=Array.IndexOf(args,"--sf-match-mode");
            if(mode>=0&&mode+1<args.Length)int.TryParse(args[mode+1],out smokeMode);
            int size=Array.IndexOf(args,"--sf-match-size");
            if(size>=0&&size+1<args.Length)int.TryParse(args[size+1],out smokeSize);
            int armyMode=Array.IndexOf(args,"--sf-army-mode");
            if(armyMode>=0&&armyMode+1<args.Length)int.TryParse(args[armyMode+1],out smokeArmyMode);
            int rounds=Array.IndexOf(args,"--sf-smoke-rounds");int roundValue;
            // The limit is clamped to 1..10, so 25 becomes 10, and text that fails to parse keeps
            // the default of 10.
            if(rounds>=0&&rounds+1<args.Length&&int.TryParse(args[rounds+1],out roundValue))roundLimit=Mathf.Clamp(roundValue,1,10);
            int race=Array.IndexOf(args,"--sf-race");int raceValue;
            if(race>=0&&race+1<args.Length&&int.TryParse(args[race+1],out raceValue)&&raceValue>=0&&raceValue<3)requestedRace=raceValue;
            int forcedUnit=Array.IndexOf(args,"--sf-smoke-unit");if(forcedUnit>=0&&forcedUnit+1<args.Length)requestedUnit=args[forcedUnit+1];
            // Any scenario other than match, create or solo is taken as a room code to join.
            string scenario=args[index+1];output=args[index+2];
            if(scenario=="match"){session.BeginSearch("Smoke "+(requestedRace>=0?requestedRace.ToString():"Player"),new MatchOptions{mode=smokeMode,teamSize=smokeSize,armyMode=smokeArmyMode});return;}
            if(scenario=="create")session.CreateRoom("Smoke Host");
            else if(scenario=="solo")session.StartSolo();else session.JoinRoom(scenario,"Smoke Friend");
        }
        void Update()
        {
            if(!enabledRun)return;
            // Exit code 2 marks a timeout, while the other exits call Quit with no code.
            if(Time.unscaledTime>deadline){Debug.LogError("SMOKE_TIMEOUT");enabledRun=false;Application.Quit(2);return;}
            // Each reservation id is confirmed once, so a later search with a new id is confirmed
            // again.
            if(session.Searching&&session.Search!=null&&session.Search.status=="Reserved"&&confirmedReservation!=session.Search.reservationId){confirmedReservation=session.Search.reservationId;session.ConfirmSearch(requestedRace>=0?requestedRace:0);}
            if(session.State==null)return;
            var s=session.State;var p=s.players[session.Seat];
            // The race is sent only once and only in classic army mode, defaulting to seat modulo
            // 3. Returning here skips the rest of this frame.
            if(!raceSent&&s.armyMode==ArmyMode.Classic&&!session.RacePreconfirmed&&(s.phase==MatchPhase.Lobby||s.phase==MatchPhase.Preparation)){session.Send(new GameCommand{action="race",value=requestedRace>=0?requestedRace:session.Seat%3});raceSent=true;return;}
            if(!started){started=true;Debug.Log("SMOKE_CONNECTED room="+session.RoomCode+" seat="+session.Seat);}
            if(s.phase!=(MatchPhase)lastPhase){lastPhase=(int)s.phase;Debug.Log("SMOKE_PHASE "+s.phase+" level="+p.level+" lives="+p.lives);}
            // Only seat 0 starts, and only with at least two players. Setting plannedRound to 0
            // stops repeat start commands.
            if(s.phase==MatchPhase.Lobby&&session.Seat==0&&s.players.Count>=2&&plannedRound<0){session.Send(new GameCommand{action="start"});plannedRound=0;}
            // With a limit of 3, the run stops in the preparation where level is 4 and reports 3
            // waves.
            if(s.mode==GameMode.Expedition&&s.phase==MatchPhase.Preparation&&p.level>roundLimit){Debug.Log("SMOKE_CHECKPOINT waves="+(p.level-1)+" race="+p.race+" lives="+p.lives);enabledRun=false;Application.Quit();return;}
            if(s.phase==MatchPhase.Preparation&&plannedRound!=s.round){
                plannedRound=s.round;
                // Local gold and count drop as commands are sent, so later cells in the loop see
                // the earlier purchases.
                int gold=p.gold,count=p.army.Count;
                // The forced unit is used only if its id exists for the player's race; otherwise
                // -1 falls back to the default layout.
                int forced=string.IsNullOrEmpty(requestedUnit)?-1:Array.FindIndex(session.Units,u=>u.id==requestedUnit&&u.race==p.race);
                for(int row=0;row<3;row++)for(int column=0;column<MatchSimulation.Columns;column++)
                {
                    // In the default layout, race 1 gives row 0 kind 4, row 2 columns 0, 3, 6 and
                    // so on kind 6, and every other cell kind 5.
                    int unit=s.armyMode==ArmyMode.Prophet?p.offer[(row*MatchSimulation.Columns+column)%p.offer.Length]:forced>=0?forced:(int)p.race*4+(row==0?0:((row==2&&column%3==0)?2:1));
                    int price=session.Units[unit].cost;
                    // A forced unit is bought only while the army is empty, so at most one is
                    // placed per round.
                    if(forced>=0&&count>0)continue;
                    if(count<MatchSimulation.FoodCapacity(p)&&gold>=price&&MatchSimulation.CellFree(p,column,row,-1))
                    {
                        session.Send(new GameCommand{action="buy",kind=unit,column=column,row=row});gold-=price;count++;
                    }
                }
                // Upgrades go over the army as it was at the start of the round, each one charged
                // at the unit's base cost. Kinds with no upgrades array count as length 0 and are
                // skipped.
                foreach(var unit in p.army)if(unit.rank<(session.Units[unit.kind].upgrades?.Length??0)&&gold>=session.Units[unit.kind].cost)
                {session.Send(new GameCommand{action="upgrade",unitId=unit.id});gold-=session.Units[unit.kind].cost;}
                readyAt=Time.unscaledTime+2;
            }
            if(s.phase==MatchPhase.Preparation&&readyAt>0&&Time.unscaledTime>=readyAt)
            {
                // With an output of run.png, this saves run-camp-3.png in round 3.
                ScreenCapture.CaptureScreenshot(Path.ChangeExtension(output,null)+"-camp-"+s.round+".png");
                session.Send(new GameCommand{action="ready"});readyAt=0;
            }
            // One shot per battle round, taken once more than 140 ticks have passed since the
            // phase began.
            if(s.phase==MatchPhase.Battle&&s.tick-s.phaseTick>140&&capturedRound!=s.round)
            {
                capturedRound=s.round;
                // The first battle shot goes to the output path itself; later ones get a
                // -battle-round suffix.
                string target=captured?Path.ChangeExtension(output,null)+"-battle-"+s.round+".png":output;
                captured=true;ScreenCapture.CaptureScreenshot(target);Debug.Log("SMOKE_PRESENTATION fighters="+s.fighters.Count+" visible="+view.VisibleUnitCount+" movement="+view.RenderedMovement.ToString("F2",CultureInfo.InvariantCulture));
            }
            if(s.phase==MatchPhase.Finished)
            {
                Debug.Log("SMOKE_FINISHED cleared="+p.cleared+" lives="+p.lives+" level="+p.level+" winner="+s.winnerTeam+" recorded="+s.resultRecorded);enabledRun=false;Application.Quit();
            }
        }
        int capturedRound=-1;
        string requestedUnit;
        /// <summary>
        /// A readyAt of 0 means no ready command is pending.
        /// </summary>
        float readyAt,deadline;bool raceSent;
        string confirmedReservation;
        int smokeArmyMode=0;
    }
}
