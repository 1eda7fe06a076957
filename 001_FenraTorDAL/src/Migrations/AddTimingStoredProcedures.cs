namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class AddTimingStoredProcedures : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddTimingStoredProcedures));
        
        string IMigrationMetadata.Id
        {
            get { return "201612301919450_AddTimingStoredProcedures"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        public override void Up()
        {
            Sql(@"-- =============================================
                    -- Author:		Jordan
                    -- Create date: 2016-12-30
                    -- Description:	Insert or Upade a clock lap
                    -- =============================================
                    CREATE PROCEDURE [dbo].[spUpsertClockLap] 
	                    -- Add the parameters for the stored procedure here
	                    @pulseId int, 
	                    @number decimal(9,7),
	                    @time decimal(6,2),
	                    @passageTime decimal(12,3),
	                    @loop nvarchar(3) = null,
	                    @speed decimal(9,7),
	                    @clockResultId int,
	                    @isLap bit,
	                    @created datetime,
	                    @modified datetime
                    AS
                    BEGIN
	                    -- SET NOCOUNT ON added to prevent extra result sets from
	                    -- interfering with SELECT statements.
	                    SET NOCOUNT ON;

	                    IF EXISTS(SELECT clockLapId FROM ClockLap WHERE ClockResultId = @clockResultId AND Number = @number)
	                    BEGIN --UPDATE
		                    UPDATE ClockLap SET [Time] = @time, [PassageTime] = @passageTime, [Loop] = @loop, [Speed] = @speed, [IsLap] = @isLap, [Modified] = @modified
		                    WHERE Number = @number AND ClockResultId = @clockResultId 
	                    END
	                    ELSE
	                    BEGIN --Insert
	                    INSERT INTO [dbo].[ClockLap]
			                       ([PulseId]
			                       ,[Number]
			                       ,[Time]
			                       ,[PassageTime]
			                       ,[Loop]
			                       ,[Speed]
			                       ,[ClockResultId]
			                       ,[IsLap]
			                       ,[Created]
			                       ,[Modified])
		                     VALUES
			                       (@pulseId
			                       ,@number
			                       ,@time
			                       ,@passageTime
			                       ,@loop
			                       ,@speed
			                       ,@clockResultId
			                       ,@isLap
			                       ,@created
			                       ,@modified)
	                    END
                    
                        SELECT SCOPE_IDENTITY() AS ClockResultId
                    END");
        }
        
        public override void Down()
        {
            
        }
    }
}
