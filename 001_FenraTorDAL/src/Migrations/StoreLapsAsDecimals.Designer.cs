using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace FenraTor.DAL.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.2.0-61023")]
    public sealed partial class StoreLapsAsDecimals : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(StoreLapsAsDecimals));
        
        string IMigrationMetadata.Id
        {
            get { return "201911061522408_StoreLapsAsDecimals"; }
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
