CREATE PROCEDURE [ListAllMetaClasses] @ApplicationId UNIQUEIDENTIFIER AS SELECT * FROM [MetaClasses] WHERE [ApplicationId] = @ApplicationId AND [IsDeleted] = 0
