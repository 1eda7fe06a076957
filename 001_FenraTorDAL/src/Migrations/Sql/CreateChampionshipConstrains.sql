-- Run by RefactoredChampionships.Up on the new championship tables.
ALTER TABLE [dbo].[ChampionshipStage] WITH CHECK ADD CONSTRAINT [CK_ChampionshipStage_Number] CHECK (([Number]>=0))
ALTER TABLE [dbo].[Standing] WITH CHECK ADD CONSTRAINT [CK_Standing_LastStage] CHECK (([LastStage]>=0))
