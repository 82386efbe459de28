/*
 * Drives full battles through the game's own entry points and checks their outcome: booting,
 * attacking, deploying, weaponries, pathfinding, evaluation and replay. homeBase saves both
 * players' profiles to the backend and logs player 7 in. attack then adds kEnemy's planet to the
 * galaxy and calls attackPlanet. press and tap play the player's input on the battle screen and
 * the playfield, use combines them for weaponries, and toTheEnd runs frames until a battle state
 * is reached. All of these go through singletons (BattleController, Playfield, Player), so each
 * test must start with homeBase or attack before it reads them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// A battle: the galaxy map, ui and planet scenes' parts, then the game's own entry points (attackPlanet, gcp's commands).
public class BattleTests : GameTest
{
    /// <summary>
    /// Player id of the defender: it is the opponentId that enemyPlanet puts on planet 1, the key
    /// of the enemy profile saved in homeBase, and the queue that load reads to find the
    /// HomebaseAttacked event.
    /// </summary>
    const uint kEnemy = 99;

    // Boots player 7 out of the tutorial to the home base; the enemy's home base is laid out as the enemy layout in the DynamoDB replacement.
    static GameController homeBase(string race, int spaceport, string enemy, UnitData[] units)
    {
        GameController controller = bootPastTheTutorial(screens, true, "Home", "Enemy");
        // Waits at most 20 frames for the Login state and stops as soon as it is reached; if the
        // state never comes, the profiles are still saved below.
        for (int i = 0; i < 20 && controller.state != GameController.StateID.Login; i++) frames(1);
        // While the login scene waits, the players' profiles are in the backend; then the player logs in as LoginUser does.
        profile(7, "Me", race, spaceport, units.Length > 0 ? units : new[] { troop("T_Space_marine_unit", 5), troop("T_Goliath_unit", 2) });
        // The enemy's home base is built from the named layout file and stored under kEnemy before
        // his profile row is saved with it.
        PlanetData enemyHome = Matchmaking.SavePlanetFromTxtToAWS(kEnemy, Planet.HOMEBASE_ID, enemy, 101, 1);
        PrefabSingleton<AmazonCloud>.instance.saveAsync(new MyPlayerProfileTable { playerid = kEnemy, name = "Enemy", race = 1, homebase = enemyHome, galaxyData = new GalaxyData() });
        // The id must be stored before logIn so that the login loads player 7's profile saved just
        // above.
        Player.storePlayerID(7);
        logIn("Me", 7);
        // Allows up to 60 frames for the login to reach the home planet; callers then attack from
        // the Planet state.
        for (int i = 0; i < 60 && controller.state != GameController.StateID.Planet; i++) frames(1);
        return controller;
    }

    // The battle, evaluation and resources screens.
    static void screens(GameObject gui)
    {
        // Besides the battle screen, the evaluation, resources and replay screens are built here,
        // because the tests reach the evaluation (victory, defeat, retreat) and the replay.
        battleScreen(gui);
        EvaluateScreenController evaluate = screen<EvaluateScreenController>(gui, ScreenType.evaluate);
        // The four evaluation fields are assigned by name, each to a child object of the same
        // name.
        foreach (string name in new[] { "rewardsContainer", "lossesContainer", "victoryObject", "defeatObject" })
        {
            set(evaluate, name, child(evaluate.gameObject, name));
        }
        // A single reward/loss element with an image and two texts is made as the template that
        // the evaluation screen repeats for each reward and loss.
        EvaluateElement element = new GameObject("Reward").AddComponent<EvaluateElement>();
        element.image = child(element.gameObject, "Image").AddComponent<Image>();
        element.amountText = text(element.gameObject, "Amount");
        element.popupText = text(element.gameObject, "Popup");
        evaluate.rewardAndLossElement = element.gameObject;
        screen<ResourceHUDScreenController>(gui, ScreenType.resources).gameObject.SetActive(true);
        fill(screen<ReplayScreen>(gui, ScreenType.replay));
    }

    // A player who has played before: a profile with a home base laid out as the layout and an event queue, as NewUserSetup saves them.
    static void profile(uint id, string name, string race, int spaceport, UnitData[] units)
    {
        OfflineEventTools.UploadEvent(id, new NullEvent(), null, true);
        // Race "T" picks the terran home layout; any other string picks the alterian one, and the
        // saved race byte follows the same test (1 for "T", 0 otherwise).
        PlanetData home = Matchmaking.SavePlanetFromTxtToAWS(id, Planet.HOMEBASE_ID, race == "T" ? "home_terran" : "home_alterian", 0, 1, null, false);
        List<BuildingData> buildings = home.buildings;
        // The layout must hold a level-1 spaceport of the race: Find returns null otherwise and
        // the next line throws. That building is then changed to the requested level, e.g.
        // spaceport 3 gives "T_Spaceport_3" with level 3.
        BuildingData port = buildings.Find(b => b.buildingId == (uint)CWFactory.instance.getBuildingPrefabID(race + "_Spaceport_1"));
        port.buildingId = (uint)CWFactory.instance.getBuildingPrefabID(race + "_Spaceport_" + spaceport);
        port.level = (byte)spaceport;
        home.buildings = buildings;
        // The units list is copied into a new List, so the troops the player owns at login are
        // exactly the units passed in.
        PrefabSingleton<AmazonCloud>.instance.saveAsync(new MyPlayerProfileTable { playerid = id, name = name, race = (byte)(race == "T" ? 1 : 0), homebase = home,
            galaxyData = new GalaxyData(), units = new List<UnitData>(units) });
    }

    /// <summary>
    /// A troop of count ready units of one type, keyed by the MurmurHash3 of the type name, as the
    /// profile's units store it; count is a byte, so at most 255.
    /// </summary>
    static UnitData troop(string type, byte count)
    {
        return new UnitData { unitID = MurMurHash3.Hash(type), unitsReady = count, landingpadlevel = 1 };
    }

    // The player's galaxy holds the enemy as planet 1, or a scavenger there with an npc layout (laid out from the game's file in the frame of the attack).
    static Planet enemyPlanet(short scavengerLayout = 0)
    {
        // With no layout the opponent is kEnemy, whose home base homeBase saved; with a layout the
        // opponent id is 0 and the planet is a scavenger built from that layout.
        PrefabSingleton<Player>.instance.galaxyData.enemyPlanets.Add(new GalaxyData.Opponent { opponentId = scavengerLayout == 0 ? kEnemy : 0, planetId = 1, scavengerLayoutId = scavengerLayout });
        // First throws if the map holds no planet with id 1.
        return Singleton<PlanetController>.instance.Planets.First(p => p.planetid == 1);
    }

    // Player 7 attacks the enemy's home base from the home base, as the galaxy map's attack does.
    static GameController attack(string race = "T", int spaceport = 1, string enemy = "101_n1_01_sc", params UnitData[] units)
    {
        GameController controller = homeBase(race, spaceport, enemy, units);
        // Three frames let the battle set up: the deploy tests press the troop buttons right after
        // this.
        controller.attackPlanet(enemyPlanet());
        frames(3);
        return controller;
    }

    [Fact]
    public void AttackStartsTheBattleWithTheSpacePortsActionPointsAndThePlayersWeaponries()
    {
        GameController controller = attack();
        BattleController battle = BattleController.instance;

        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Equal(BattleController.StateID.StartBattle, battle.currentState);
        Assert.Contains(Playfield.instance.buildings, b => b == battle.hqBuilding);
        // The battle's starting action points must equal the level-1 spaceport's SpacePortEnergy
        // from the game data, since attack() defaults to spaceport 1.
        Assert.Equal(Singleton<GameData>.instance.getParamInt("T_Spaceport", "SpacePortEnergy", 1, 0), battle.m_calculatedActionPoints);
        Assert.Equal(2, battle.nTroops());
        Assert.Equal(new[] { 5, 2 }, new[] { battle.getTroop(0).m_units.Length, battle.getTroop(1).m_units.Length }); // as loaded in the pads, none added
        Assert.Equal(PrefabSingleton<Player>.instance.nAvailableWeaponries(), WeaponryManager.instance.getWeaponryCount());
        // At least one weaponry exists and the first is ready; none has fired before the player
        // acts.
        Assert.True(WeaponryManager.instance.getWeaponryCount() > 0 && WeaponryManager.instance.isWeaponryReady(0));
        Assert.False(WeaponryManager.instance.anyWeaponryFired());

        // Waits out the start countdown at 30 frames per unit of kBattleStartsInTime, with two
        // frames of margin, before expecting the Battle state.
        frames(BattleController.kBattleStartsInTime * 30 + 2);
        Assert.Equal(BattleController.StateID.Battle, battle.currentState);
        Assert.Empty(Engine.exceptions);
    }

    // The player presses a button of the battle screen, then taps the ground at a playfield point.
    static void press(string container, int index)
    {
        // Finds the container under the battle screen, then the button whose battle index matches;
        // First throws if no button carries that index.
        BattleScreenController.instance.transform.Find(container).GetComponentsInChildren<BattleUnitButton>().First(b => b.buttonIndexForBattleController == index).onClick();
    }

    static void tap(Vector2 fieldPos)
    {
        // A playfield point (x, y) lies on the ground plane at height 0 as (x, 0, y); it is
        // projected to screen coordinates with the playfield camera and handed in as a finger tap.
        Vector3 screen = PlayfieldPlayerController.instance.getCamera().WorldToScreenPoint(new Vector3(fieldPos.x, 0, fieldPos.y));
        PlayfieldPlayerController.instance.onFingerTap(new FingerInput(0, screen, false));
    }

    [Fact]
    public void ATroopTappedIntoTheDropZoneLandsPaysAndAttacks()
    {
        attack();
        BattleController battle = BattleController.instance;
        BattleTroop marines = battle.getTroop(0), goliaths = battle.getTroop(1);
        int points = battle.m_calculatedActionPoints;

        // A tap at the playfield origin is outside the drop zone: the marines stay in the ship and
        // no action points are spent.
        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, 0));
        frames(2);
        Assert.False(marines.m_deployed);
        Assert.Equal(points, battle.m_calculatedActionPoints);

        // A tap at (3, -50) lands the marines; they are paid for at once and their drop slot must
        // lie within 4 of (3, -52).
        press("Ship Units Layout Group", 0);
        tap(new Vector2(3, -50));
        frames(2);
        Assert.Equal(points - marines.getDeployCost(), battle.m_calculatedActionPoints);
        Assert.True((marines.m_dropzoneSlot.position - new Vector2(3, -52)).magnitude <= 4);

        // After the marines' cost the remaining points are below the goliaths' cost, so this tap
        // must leave them undeployed, which the asserts after 90 frames check.
        press("Ship Units Layout Group", 1);
        tap(new Vector2(-20, -50));
        frames(90);
        Assert.True(goliaths.getDeployCost() > battle.m_calculatedActionPoints);
        Assert.False(goliaths.m_deployed);
        Assert.True(marines.m_deployed);
        Assert.Equal(marines.m_units, battle.activeUnits);
        // Each marine stands within 5 of its drop slot and already has a path, i.e. has set off
        // toward a target.
        Assert.All(marines.m_units, unit => Assert.True((unit.position - marines.m_dropzoneSlot.position).magnitude < 5 && unit.vehicle.hasPath));

        // After 300 more frames at least one marine targets a building and at least one building
        // with an obstacle has lost hit points.
        frames(300);
        Assert.Contains(marines.m_units, unit => unit.weapon.m_target is Building);
        Assert.Contains(Playfield.instance.buildings, b => b.m_playfieldObstacle != null && b.curHP < b.m_maxHP);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void ThePathfinderLeadsAroundTheHqByAStar()
    {
        attack();
        Vector2 hq = BattleController.instance.hqBuilding.position;
        // Start and end lie 12 units south and north of the HQ, so the straight line between them
        // crosses it and has no line of sight.
        Vector2 start = hq - new Vector2(0, 12), end = hq + new Vector2(0, 12);
        Vector2[] path = null;
        Assert.False(Pathfinder.instance.checkLOS(start, end));

        // A failed search stores an empty array, so the Length check below fails cleanly instead
        // of reading a null path.
        Pathfinder.instance.findPath(start, end, (found, success) => path = success ? found : new Vector2[0], -1);
        frames(2);

        // More than two points means the path bends; it must start and end exactly at the
        // requested points and every segment must have line of sight, e.g. start, a corner beside
        // the HQ, end gives three points and two clear segments.
        Assert.True(path.Length > 2);
        Assert.Equal(start, path[0]);
        Assert.Equal(end, path[path.Length - 1]);
        for (int i = 1; i < path.Length; i++)
        {
            Assert.True(Pathfinder.instance.checkLOS(path[i - 1], path[i]));
        }
    }

    [Fact]
    public void AnAgentSentElsewhereWhileItsPathIsFoundGoesToTheNewDestination()
    {
        attack();
        Vector2 hq = BattleController.instance.hqBuilding.position;
        PathfinderAgent agent = new GameObject("Agent").AddComponent<PathfinderAgent>();
        agent.position = hq - new Vector2(0, 12);
        Vector2 back = hq - new Vector2(0, 30);

        // Both calls are made before any frame runs, so the second destination arrives while the
        // first path is still being searched; the path that ends up active must end at the second
        // one.
        Assert.True(agent.setDestination(hq + new Vector2(0, 12)));
        Assert.True(agent.setDestination(back));
        frames(2);

        Assert.Equal(back, agent.activePath.Last());
    }

    // A unit state's looping effect, as the sparks of a stun: when the state ends, the effect stops, its particles fade out, and it goes.
    [Fact]
    public void AStoppedLoopingEffectFadesOutAndIsRemoved()
    {
        attack();
        StunnedUnitState stunned = new GameObject("Stunned").AddComponent<StunnedUnitState>();
        stunned.m_fx = new GameObject("Sparks");
        stunned.m_fx.AddComponent<ParticleSystem>();
        stunned.play(null, stunned.transform);
        // Exactly one particle system other than the template m_fx must exist after play, so play
        // builds its effect as a separate object.
        ParticleSystem sparks = Assert.Single(Object.FindObjectsOfType<ParticleSystem>(), ps => ps.gameObject != stunned.m_fx);

        stunned.stop(null);
        frames(30);
        // Thirty frames after stop the particles are still alive (fading out); 180 frames later
        // the object is destroyed, which Unity's == reports as null.
        Assert.True(sparks != null && sparks.IsAlive());
        frames(6 * 30);
        Assert.True(sparks == null);
    }

    // The player presses the ability button of a weaponry type and taps its target; the weaponry flies in.
    static void use(string type, Vector2 at, int wait = 90)
    {
        Player player = PrefabSingleton<Player>.instance;
        // Looks up the index of the weaponry type among the player's available weaponries and
        // presses the ability button with that index; First throws if the type is not available.
        press("Abilities Layout Group", Enumerable.Range(0, player.nAvailableWeaponries()).First(i => player.getAvailableWeaponryPrefab(i).typeName == type));
        tap(at);
        frames(wait);
    }

    static Building building(string type)
    {
        // First throws if the playfield has no building of the type.
        return Playfield.instance.buildings.First(b => b.typeName == type);
    }

    [Fact]
    public void TerranWeaponriesActOnWhatIsInReach()
    {
        // Spaceport 3 and a single hero troop; the hero is deployed first so the hero-bound
        // weaponries have a target.
        attack("T", 3, "101_n1_01_sc", troop("T_Hero", 1));
        BattleController battle = BattleController.instance;
        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, -50));
        frames(90);
        Unit hero = battle.m_hero;
        Building hq = battle.hqBuilding, cannon = building("T_Cannon"), dragonfire = building("T_Dragonfire"), warehouse = building("T_Warehouse");
        int points = battle.m_calculatedActionPoints;

        // Each weaponry is aimed at what it acts on (the hero, the cannon, the dragonfire, the HQ,
        // the warehouse) and its effect is checked after use's 90 frames.
        use("T_rage", hero.position);
        Assert.True(hero.GetComponent<RageUnitOp>().enabled);
        use("T_Homing_beacon", cannon.position);
        Assert.Equal(cannon, battle.buildingToAttack);
        use("T_EMP", dragonfire.position);
        Assert.True(dragonfire.isStunned);
        use("T_Photon_torpedoes", hq.position);
        Assert.True(hq.curHP <= hq.m_maxHP - Singleton<GameData>.instance.getParamInt("T_Photon_torpedoes", "Damage", 1, 0));
        use("T_Hero_rocket", warehouse.position);
        frames(90);
        Assert.True(warehouse.curHP < warehouse.m_maxHP);
        // Waits up to 600 frames for the turrets to wound the hero, so the medkit has lost hit
        // points to restore.
        for (int i = 0; i < 600 && hero.curHP == hero.m_maxHP; i++) frames(1);
        float wounded = hero.curHP;
        use("T_Medkit", hero.position);
        Assert.True(hero.curHP > wounded);
        // Six weaponries were used, so this holds when each costs 2 action points: e.g. from 20
        // points, 20 - 12 = 8 remain.
        Assert.Equal(points - 6 * 2, battle.m_calculatedActionPoints);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AlterianWeaponriesActOnWhatIsInReach()
    {
        attack("A", 3, "101_n1_01_sc", troop("A_Arachnid_unit", 1), troop("A_Hero", 1));
        BattleController battle = BattleController.instance;
        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, -50));
        press("Ship Units Layout Group", 1);
        tap(new Vector2(-6, -50));
        frames(90);
        Unit raider = battle.getTroop(0).m_units[0], hero = battle.m_hero;
        Building hq = battle.hqBuilding;
        int points = battle.m_calculatedActionPoints;

        use("A_Shield", raider.position);
        float hp = raider.curHP;
        raider.onHit(10f, 0f);
        // The shield lets through 40% of a hit: 10 damage costs 10 × (1 - 0.6) = 4 hit points,
        // compared to three decimals.
        Assert.Equal(hp - 10f * (1f - 0.6f), raider.curHP, 3);
        use("A_Invisibility", raider.position);
        // Every unit within 5 of the raider, the raider included, must be invisible.
        Assert.All(battle.findUnitsInRadius(raider.position, 5f), unit => Assert.False(unit.isVisible));
        use("A_Pulse_cannon", hq.position);
        Assert.True(hq.curHP <= hq.m_maxHP - Singleton<GameData>.instance.getParamInt("A_Pulse_cannon", "Damage", 1, 0));
        // the hero's shock wave heals the wounded it sweeps over (the turrets keep firing at them)
        Player player = PrefabSingleton<Player>.instance;
        // Pressed directly rather than through use, so the loop below samples from the frame right
        // after the tap.
        press("Abilities Layout Group", Enumerable.Range(0, player.nAvailableWeaponries()).First(i => player.getAvailableWeaponryPrefab(i).typeName == "A_Hero_healing"));
        tap(raider.position);
        float wounded = raider.curHP, healed = 0f;
        // Keeps the highest hit points seen over 90 frames, because the turrets may wound the
        // raider again after the heal.
        for (int i = 0; i < 90; i++, frames(1)) healed = Mathf.Max(healed, raider.curHP);
        Assert.Equal(raider.m_maxHP, healed);
        Assert.True(wounded < healed);
        // Four weaponries were used here, so each must cost 2 action points.
        Assert.Equal(points - 4 * 2, battle.m_calculatedActionPoints);
        Assert.Empty(Engine.exceptions);
    }

    // Its projectile hits, its animator plays the cast clip, and the clip's events deal the first damage, then the second, then end it.
    [Fact]
    public void TheSeismicDisruptorDamagesTheBuildingsWhereItHits()
    {
        attack("A", 3, "101_n1_01_sc");
        Building hq = BattleController.instance.hqBuilding;
        List<float> hitPoints = new List<float> { hq.curHP };

        // Only one frame is waited, so the hit-point sampling below starts before the projectile
        // lands.
        use("A_Seismic_disruptor", hq.position, 1);
        SeismicWeaponry seismic = UnityEngine.Object.FindObjectOfType<SeismicWeaponry>();
        // Runs while the weaponry object exists (a destroyed object converts to false), at most
        // 300 frames, and records each change of the HQ's hit points once.
        for (int i = 0; i < 300 && seismic; i++, frames(1))
        {
            if (hq.curHP != hitPoints.Last()) hitPoints.Add(hq.curHP);
        }

        Assert.False(seismic);
        GameData data = Singleton<GameData>.instance;
        float first = data.getParamInt("A_Seismic_disruptor", "First Damage", 1, 0), second = data.getParamInt("A_Seismic_disruptor", "Second Damage", 1, 0);
        // The HQ must start at full hit points and change exactly twice, by the first and then the
        // second damage, e.g. 1000, 1000 - first, 1000 - first - second.
        Assert.Equal(new[] { hq.m_maxHP, hq.m_maxHP - first, hq.m_maxHP - first - second }, hitPoints);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void TurretsAndMinesKillTheUnitsThatComeInReach()
    {
        attack("T", 3, "103_n2_03_sc", troop("T_Space_marine_unit", 5));
        BattleController battle = BattleController.instance;
        // The dragonfire at (0, -14) is the one the asserts below expect to survive.
        Building dragonfire = Playfield.instance.buildings.First(b => b.typeName == "T_Dragonfire" && b.position == new Vector2(0, -14));
        Building mine = Playfield.instance.buildings.First(b => b.typeName == "T_Land_mine");
        Assert.Equal(Singleton<GameData>.instance.getParamInt("T_Dragonfire", "Damage", 1, 0), dragonfire.weapon.projectile.m_damage);

        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, -50));
        List<Unit> near = null;
        // Each frame, before the mine dies, records the units within 5.5 of it; when the loop
        // ends, near holds the units of the last frame before the blast.
        for (int i = 0; i < 900 && mine.isAlive; i++)
        {
            near = battle.activeUnits.Where(unit => (unit.position - mine.position).magnitude < 5.5f).ToList();
            frames(1);
        }
        Assert.False(mine.isAlive);
        Assert.NotEmpty(near);
        Assert.All(near, unit => Assert.False(unit.isAlive)); // the mine's blast (its sheet damage, 300) is more than a marine's HP
        frames(600);

        // Every marine of the troop is counted as a casualty and none remain active, which ends
        // the battle as a defeat.
        Assert.Equal(battle.getTroop(0).m_units.Length, battle.m_casualties.Single(c => c.type == "T_Space_marine_unit").amount);
        Assert.Equal(0, battle.activeUnitCount);
        Assert.True(dragonfire.isAlive); // the marine the mine spared fell to the turrets
        Assert.Equal(BattleController.StateID.Eval, battle.currentState); // the whole army fell: a defeat
        Assert.False(battle.m_victory);
        Assert.Empty(Engine.exceptions);
    }

    // Marines and goliaths deployed on both sides of the drop zone, fought until the battle is evaluated.
    static BattleController fightToTheEnd()
    {
        // Ten marines and two goliaths at spaceport 3 are expected to be enough to destroy the HQ
        // of this layout.
        GameController controller = homeBase("T", 3, "101_n1_01_sc", new[] { troop("T_Space_marine_unit", 10), troop("T_Goliath_unit", 2) });
        controller.attackPlanet(enemyPlanet());
        frames(3);
        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, -50));
        press("Ship Units Layout Group", 1);
        tap(new Vector2(10, -50));
        return toTheEnd(BattleController.StateID.Eval);
    }

    static BattleController toTheEnd(BattleController.StateID end)
    {
        BattleController battle = BattleController.instance;
        // Runs at most 3000 frames; a caller that needs the state must assert it, as this returns
        // even if the state was not reached.
        for (int i = 0; i < 3000 && battle.currentState != end; i++) frames(1);
        return battle;
    }

    /// <summary>
    /// Loads a backend row by id; the callback fills loaded, and after two frames it is returned,
    /// null if the load has not finished.
    /// </summary>
    static T load<T>(uint id) where T : class, IAmazonFunctions
    {
        T loaded = null;
        PrefabSingleton<AmazonCloud>.instance.loadAsync<T, uint>(id, (result, pid) => loaded = result.Result);
        frames(2);
        return loaded;
    }

    [Fact]
    public void DestroyingTheHqWinsTheLootAndTellsTheDefender()
    {
        Player player = PrefabSingleton<Player>.instance;
        BattleController battle = fightToTheEnd();
        Loot loot = GameController.instance.activePlanet.GetPlanetLoot();
        Assert.True(battle.m_victory);
        Assert.False(battle.hqBuilding.isAlive);
        Assert.True(loot.Iridium > 0);
        // A victory here gives two medals, and the profile's iridium must equal the planet's loot.
        Assert.Equal(2, player.m_playerProfile.medals);
        Assert.Equal(loot.Iridium, player.m_playerProfile.iridium);
        int fallen = battle.m_casualties.Where(c => c.type == "T_Space_marine_unit").Sum(c => c.amount);
        // Survivors return home: troop 0's count is its deployed units less the fallen marines,
        // e.g. 10 - 3 = 7.
        Assert.Equal(battle.getTroop(0).m_units.Length - fallen, player.getTroop(0).m_unitCount);

        // The defender's offline queue must hold exactly one HomebaseAttacked event, written by
        // this battle with player 7 as the opponent.
        HomebaseAttacked attacked = load<OfflineEventQueue>(kEnemy).events.Select(e => OfflineEventTools.ReadEvent(e)).OfType<HomebaseAttacked>().Single();
        Assert.True(attacked.attackerWon);
        Assert.Equal(7u, attacked.opponentID);
        Thread.Sleep(3000); // GameController saves a profile once the last request is over two whole seconds (TimeUtil, wall clock) old
        frames(2);
        Assert.Equal(2, load<MyPlayerProfileTable>(7).medals);
        Assert.Empty(Engine.exceptions);
    }

    static string[] hitPoints()
    {
        // One string per building (type, position, hit points) in playfield order, so two
        // snapshots match only if the buildings are rebuilt in the same order with the same
        // damage.
        return Playfield.instance.buildings.Select(b => b.typeName + b.position + b.curHP).ToArray();
    }

    // A scavenger colony (layout 103), laid out in the frame that the home base's buildings are destroyed in: marines deployed in the
    // battle's second step walk into its land mine, so who dies turns on the step they arrive in. Then its replay, at the replay screen's
    // starting speed (two steps a frame, the deploy in the first of two).
    [Fact]
    public void TheRecordedBattleReplaysToTheSameOutcome()
    {
        GameController controller = homeBase("T", 3, "101_n1_01_sc", new[] { troop("T_Space_marine_unit", 10) });
        controller.attackPlanet(enemyPlanet(103));
        // One frame more than attack(), since the scavenger colony is laid out in the attack's
        // frame.
        frames(4);
        press("Ship Units Layout Group", 0);
        tap(new Vector2(-6, -50));
        BattleController battle = toTheEnd(BattleController.StateID.Eval);
        GameCommandProcessor gcp = controller.gcp;
        string[] casualties = battle.m_casualties.Select(c => c.type + c.amount).ToArray(), hp = hitPoints();
        Vector2[] fallen = battle.Units.Select(u => u.position).ToArray();
        int[] commandFrames = gcp.replayData.m_commandData.Select(c => c.m_frame).ToArray();
        // The single deploy must be recorded as one command at frame 2, and the recording must be
        // written to replay.datcommand.
        Assert.Equal(new[] { 2 }, commandFrames);
        Assert.True(File.Exists(Application.persistentDataPath + "/replay.datcommand"));

        // The evaluation screen's map button closes the battle; the planet popup's replay button replays it.
        GUIController.instance.getScreenByType(ScreenType.evaluate).GetComponent<EvaluateScreenController>().onMapButtonClicked();
        // Five frames let the map open before replayBattle starts the replay.
        frames(5);
        controller.replayBattle();
        List<Unit> units = null;
        for (int i = 0; i < 3000 && battle.currentState != BattleController.StateID.ReplayEnded; i++)
        {
            // The list is taken before each frame, so it still holds the units in the frame the
            // replay ends.
            units = battle.Units.ToList(); // the replay's end clears them with its casualties
            frames(1);
        }

        Assert.Equal(2, ((ReplayScreen)GUIController.instance.getScreenByType(ScreenType.replay)).getSpeed());
        Assert.Equal(commandFrames, gcp.replayData.m_commandData.Select(c => c.m_frame));
        // The replay's dead units grouped by type, in order of first appearance, must give the
        // battle's casualty list, e.g. "T_Space_marine_unit10" if all ten fell.
        Assert.Equal(casualties, units.Where(u => !u.isAlive).GroupBy(u => u.typeName).Select(g => g.Key + g.Count()));
        // The same units in the same order must lie where they lay at the end of the battle, so
        // the replay reproduces every step.
        Assert.Equal(fallen, units.Select(u => u.position)); // each where it fell in the battle
        Assert.Equal(hp, hitPoints());
        Assert.Equal(BattleController.StateID.ReplayEnded, battle.currentState);
        Assert.False(battle.m_victory);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void EndingTheBattleRetreatsTheUnitsAndEvaluatesADefeat()
    {
        attack("T", 3, "101_n1_01_sc", troop("T_Space_marine_unit", 5));
        BattleController battle = BattleController.instance;
        press("Ship Units Layout Group", 0);
        tap(new Vector2(0, -50));
        // 200 frames leave the battle running with the marines on the field when the end button is
        // pressed.
        frames(200);
        Assert.Equal(BattleController.StateID.Battle, battle.currentState);

        PlayfieldPlayerController.instance.onEndBattleClicked();
        frames(2);
        Assert.Equal(BattleController.StateID.Retreat, battle.currentState);
        // Retreat lasts up to 900 frames while the units fly out; the evaluation then follows.
        for (int i = 0; i < 900 && battle.currentState == BattleController.StateID.Retreat; i++) frames(1);

        Assert.Equal(BattleController.StateID.Eval, battle.currentState);
        // A retreat is a retired defeat: no medals, only the living marines return to troop 0, and
        // the defender's event records that the battle was not won.
        Assert.True(battle.m_battleRetired && !battle.m_victory);
        Assert.Equal(0, PrefabSingleton<Player>.instance.m_playerProfile.medals);
        Assert.Equal(battle.getTroop(0).m_units.Count(u => u.isAlive), PrefabSingleton<Player>.instance.getTroop(0).m_unitCount);
        HomebaseAttacked attacked = load<OfflineEventQueue>(kEnemy).events.Select(e => OfflineEventTools.ReadEvent(e)).OfType<HomebaseAttacked>().Single();
        Assert.False(attacked.attackerWon);
        Assert.Empty(Engine.exceptions);
    }

    // The hero's first kill wins back the energy he cost: two full troops of marines land beside him, and all seventeen retreat.
    [Fact]
    public void EnergyWonInBattleDeploysMoreTroopsAndTheWholeArmyRetreats()
    {
        attack("T", 3, "101_n1_01_sc", troop("T_Space_marine_unit", 8), troop("T_Space_marine_unit", 8), troop("T_Hero", 1));
        BattleController battle = BattleController.instance;
        // Index 2 is the hero, the third troop; the marines cannot be deployed until energy is won
        // back.
        press("Ship Units Layout Group", 2);
        tap(new Vector2(0, -50));
        frames(2);
        // Waits up to 1800 frames for 16 action points, the amount expected to pay for both marine
        // troops.
        for (int i = 0; i < 1800 && battle.m_calculatedActionPoints < 16; i++) frames(1);
        press("Ship Units Layout Group", 0);
        tap(new Vector2(-10, -50));
        press("Ship Units Layout Group", 1);
        tap(new Vector2(10, -50));
        frames(60);
        // 8 + 8 marines plus the hero make 17 active units.
        Assert.Equal(17, battle.activeUnitCount);

        PlayfieldPlayerController.instance.onEndBattleClicked();
        Assert.Equal(BattleController.StateID.Eval, toTheEnd(BattleController.StateID.Eval).currentState);
        Player player = PrefabSingleton<Player>.instance;
        // Both marine troops come back whole at 8 each, so nobody was lost before the retreat.
        Assert.Equal(new[] { 8, 8 }, new[] { player.getTroop(0).m_unitCount, player.getTroop(1).m_unitCount });
        Assert.Empty(Engine.exceptions);
    }
}
