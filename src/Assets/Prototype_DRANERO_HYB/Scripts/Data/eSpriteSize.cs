/**
 * The sizes a sprite comes in (GameData.getSprite).
 */
public enum eSpriteSize {
	Small,
	Big,
	Huge,
	LAST
}
