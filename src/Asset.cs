/*
 * Declares an empty Asset type that pinger status reports carry back.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public class Asset
    {
    }
}
