// A part of a scripted effect that StateFX turns toward the effect's target.
public class DemoFX : DemoFXBase
{
}
