// Stand-in for the Appboy (Braze) Unity SDK's Appboy.Models.Gender.
namespace Appboy.Models
{
    public enum Gender { Male, Female }
}
