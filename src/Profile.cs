/*
 * Holds one profile's id, name, source and folder, and shows its name as its text.
 */
namespace FreeVoiceConvert {
internal class Profile {
  public string id, name, source, dir;
  public override string ToString() => name;
}
}
