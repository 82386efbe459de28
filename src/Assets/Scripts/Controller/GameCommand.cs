/**
 * The commands of a battle, as their byte is written in replay files.
 */
public enum GameCommand {
	DeployWeaponry = 0,
	DeployTroop = 1,
	EndBattle = 2
}
