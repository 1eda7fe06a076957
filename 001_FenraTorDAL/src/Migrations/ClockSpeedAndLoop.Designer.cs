namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class ClockSpeedAndLoop : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ClockSpeedAndLoop));
        
        string IMigrationMetadata.Id
        {
            get { return "201511141552523_ClockSpeedAndLoop"; }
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
