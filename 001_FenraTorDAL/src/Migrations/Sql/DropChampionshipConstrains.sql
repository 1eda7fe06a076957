-- Run by RefactoredChampionships.Down: removes what CreateChampionshipConstrains.sql adds.
IF OBJECT_ID(N'[dbo].[CK_ChampionshipStage_Number]', N'C') IS NOT NULL ALTER TABLE [dbo].[ChampionshipStage] DROP CONSTRAINT [CK_ChampionshipStage_Number]
IF OBJECT_ID(N'[dbo].[CK_Standing_LastStage]', N'C') IS NOT NULL ALTER TABLE [dbo].[Standing] DROP CONSTRAINT [CK_Standing_LastStage]
