namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class FixChampionshipPoints : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(FixChampionshipPoints));
        
        string IMigrationMetadata.Id
        {
            get { return "202412291344099_FixChampionshipPoints"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
