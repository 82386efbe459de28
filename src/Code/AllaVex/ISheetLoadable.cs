/**
 * Marks a component whose [LoadFromSheet] fields SheetLoadable fills from the game data sheets.
 */
public interface ISheetLoadable {
}
