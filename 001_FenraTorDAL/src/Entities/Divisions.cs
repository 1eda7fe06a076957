/*
 * Lists athlete divisions, each tagged through DbEnumValue with a one-letter code used for
 * storage.
 */
using System.Text.Json.Serialization;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
    /// <summary>
    /// Specifies athlete divisions.
    /// </summary>
    public enum Divisions
    {
        [DbEnumValue("A")]
        Division_A,

        [DbEnumValue("B")]
        Division_B,

        [DbEnumValue("J")]
        Junior,

        [DbEnumValue("N")]
        NeoSenior
    }
}
