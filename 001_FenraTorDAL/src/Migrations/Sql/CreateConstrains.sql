-- Run by RunScripts.Up. Checks allow the values the enums store (DbEnumValue); the unique indexes
-- are the ones later migrations drop or replace.
ALTER TABLE [dbo].[Event] WITH CHECK ADD CONSTRAINT [CK_Event_Type] CHECK (([Type]='world-cup' OR [Type]='sprint' OR [Type]='single-distance' OR [Type]='all-round'))
ALTER TABLE [dbo].[Competition] WITH CHECK ADD CONSTRAINT [CK_Competition_Division] CHECK (([Division]='B' OR [Division]='A'))
ALTER TABLE [dbo].[Competition] WITH CHECK ADD CONSTRAINT [CK_Competition_Category] CHECK (([Category]='F' OR [Category]='M'))
ALTER TABLE [dbo].[Competition] WITH CHECK ADD CONSTRAINT [CK_Competition_Start_before_End] CHECK (([Start]<=[End]))
ALTER TABLE [dbo].[Result] WITH CHECK ADD CONSTRAINT [CK_Result_StartLane] CHECK (([StartLane]='I' OR [StartLane]='O'))
ALTER TABLE [dbo].[Result] WITH CHECK ADD CONSTRAINT [CK_Result_StartLocation] CHECK (([StartLocation]='start' OR [StartLocation]='finish'))
ALTER TABLE [dbo].[Team] WITH CHECK ADD CONSTRAINT [CK_Team_Category] CHECK (([Category]='F' OR [Category]='M'))
CREATE UNIQUE NONCLUSTERED INDEX [UIX_Event(CNR_EventId)] ON [dbo].[Competitor] ([CNR] ASC, [EventId] ASC)
CREATE UNIQUE NONCLUSTERED INDEX [UIX_Lap(Number_ResultId)] ON [dbo].[Lap] ([Number] ASC, [ResultId] ASC)
CREATE UNIQUE NONCLUSTERED INDEX [UIX_Result(CompetitionId_StartNumber_StartLane)] ON [dbo].[Result] ([CompetitionId] ASC, [StartNumber] ASC, [StartLane] ASC) WHERE ([StartLane] IS NOT NULL)
CREATE UNIQUE NONCLUSTERED INDEX [UIX_Result(CompetitionId_StartNumber_StartLocation)] ON [dbo].[Result] ([CompetitionId] ASC, [StartNumber] ASC, [StartLocation] ASC) WHERE ([StartLocation] IS NOT NULL)
