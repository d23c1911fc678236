-- 小程序客服助手: tables and stored procedures of the data layer (T-SQL).

CREATE TABLE [dbo].[tblMembers] (
    [MID] INT IDENTITY(1,1) PRIMARY KEY,
    [MName] NVARCHAR(50) NOT NULL,
    [MPWD] NVARCHAR(100) NOT NULL,
    [MQQ] VARCHAR(30) NULL,
    [MTel] VARCHAR(15) NULL,
    [MFormType] INT NOT NULL,
    [MCreateDate] DATETIME NOT NULL,
    [MUseDate] DATETIME NOT NULL,
    [MVIPType] INT NOT NULL,
    [MStatus] INT NOT NULL,
    [MACID] VARCHAR(50) NULL,
    [MIP] VARCHAR(50) NULL
);

CREATE TABLE [dbo].[tblUserConfig] (
    [UCID] INT IDENTITY(1,1) PRIMARY KEY,
    [WXID] VARCHAR(100) NOT NULL,
    [M_ID] INT NOT NULL,
    [AppName] VARCHAR(30) NULL,
    [AccessTokenKey] NVARCHAR(300) NULL,
    [AccessTokenUrl] VARCHAR(500) NULL,
    [APPID] VARCHAR(100) NULL,
    [APPSECRET] VARCHAR(100) NULL,
    [GetUserInfoUrl] VARCHAR(500) NULL,
    [AutoReplay] VARCHAR(1000) NULL,
    [UCCreateDate] DATETIME NOT NULL DEFAULT (GETDATE())
);

CREATE TABLE [dbo].[tblWXconfig] (
    [APPID] NVARCHAR(100) NOT NULL,
    [APPSECRET] NVARCHAR(100) NOT NULL,
    [Access_token] NVARCHAR(600) NULL,
    [Expires_in] INT NOT NULL,
    [CreateDate] DATETIME NOT NULL,
    PRIMARY KEY ([APPID], [APPSECRET])
);

CREATE TABLE [dbo].[tblCustomUsers] (
    [CustomWXID] VARCHAR(100) NOT NULL,
    [CustomOpenID] VARCHAR(100) NOT NULL,
    [CustomUserName] NVARCHAR(50) NULL,
    [CustomHeadUrl] NVARCHAR(200) NULL
);

-- SendType 0: from the customer; 1: sent to the customer. M_ID is the member the app belongs to.
CREATE TABLE [dbo].[tblWxMsgPost] (
    [WMID] INT IDENTITY(1,1) PRIMARY KEY,
    [WXID] VARCHAR(100) NOT NULL,
    [UserOpenID] VARCHAR(100) NOT NULL,
    [MsgType] VARCHAR(30) NULL,
    [Event] VARCHAR(50) NULL,
    [SessionFrom] VARCHAR(100) NULL,
    [WXContent] NVARCHAR(4000) NULL,
    [MsgId] VARCHAR(100) NULL,
    [MediaId] VARCHAR(100) NULL,
    [PicUrl] NVARCHAR(200) NULL,
    [SendType] INT NOT NULL,
    [M_ID] INT NOT NULL,
    [CreateTime] DATETIME NOT NULL
);
GO

-- A new account is valid until now: it is usable once activated.
CREATE PROCEDURE [dbo].[SPInsertMember]
    @MName NVARCHAR(50), @MPWD NVARCHAR(100), @MQQ VARCHAR(30), @MTel VARCHAR(15),
    @MFormType INT, @MACID VARCHAR(50), @MIP VARCHAR(50)
AS
BEGIN
    INSERT INTO [dbo].[tblMembers] ([MName],[MPWD],[MQQ],[MTel],[MFormType],[MCreateDate],[MUseDate],[MVIPType],[MStatus],[MACID],[MIP])
    VALUES (@MName, @MPWD, @MQQ, @MTel, @MFormType, GETDATE(), GETDATE(), 0, 0, @MACID, @MIP);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS [MID];
END
GO

-- @Flag: -500 wrong name or password, -400 frozen, -300 expired, -200 personal plan on another
-- machine, 0 passed (then the member row and its app configs).
CREATE PROCEDURE [dbo].[SpLoginMember]
    @MName NVARCHAR(50), @MPWD NVARCHAR(100), @MACID VARCHAR(50), @Flag INT OUTPUT
AS
BEGIN
    DECLARE @MID INT;
    SELECT @MID = [MID] FROM [dbo].[tblMembers] WHERE [MName] = @MName AND [MPWD] = @MPWD;
    IF @MID IS NULL
    BEGIN
        SET @Flag = -500;
        RETURN;
    END
    IF EXISTS (SELECT 1 FROM [dbo].[tblMembers] WHERE [MID] = @MID AND [MStatus] <> 0)
    BEGIN
        SET @Flag = -400;
        RETURN;
    END
    IF EXISTS (SELECT 1 FROM [dbo].[tblMembers] WHERE [MID] = @MID AND [MUseDate] < GETDATE())
    BEGIN
        SET @Flag = -300;
        RETURN;
    END
    IF EXISTS (SELECT 1 FROM [dbo].[tblMembers] WHERE [MID] = @MID AND [MVIPType] = 0 AND [MACID] <> @MACID)
    BEGIN
        SET @Flag = -200;
        RETURN;
    END
    SET @Flag = 0;
    SELECT [MID],[MName],[MPWD],[MQQ],[MTel],[MFormType],[MCreateDate],[MUseDate],[MVIPType],[MStatus],[MACID],[MIP]
    FROM [dbo].[tblMembers] WHERE [MID] = @MID;
    SELECT [UCID],[WXID],[M_ID],[AppName],[AccessTokenKey],[AccessTokenUrl],[APPID],[APPSECRET],[GetUserInfoUrl],[AutoReplay],[UCCreateDate]
    FROM [dbo].[tblUserConfig] WHERE [M_ID] = @MID;
END
GO

CREATE PROCEDURE [dbo].[SpUpdateWXconfig]
    @APPID NVARCHAR(100), @APPSECRET NVARCHAR(100), @Access_token NVARCHAR(600), @CreateDate DATETIME, @Expires_in INT
AS
BEGIN
    IF EXISTS (SELECT 1 FROM [dbo].[tblWXconfig] WHERE [APPID] = @APPID AND [APPSECRET] = @APPSECRET)
        UPDATE [dbo].[tblWXconfig] SET [Access_token] = @Access_token, [Expires_in] = @Expires_in, [CreateDate] = @CreateDate
        WHERE [APPID] = @APPID AND [APPSECRET] = @APPSECRET;
    ELSE
        INSERT INTO [dbo].[tblWXconfig] ([APPID],[APPSECRET],[Access_token],[Expires_in],[CreateDate])
        VALUES (@APPID, @APPSECRET, @Access_token, @Expires_in, @CreateDate);
END
GO

CREATE PROCEDURE [dbo].[SPInsertWxMsgPost]
    @WXID VARCHAR(100), @UserOpenID VARCHAR(100), @MsgType VARCHAR(30) = NULL, @Event VARCHAR(50) = NULL,
    @SessionFrom VARCHAR(100) = NULL, @WXContent NVARCHAR(4000) = NULL, @MsgId VARCHAR(100) = NULL,
    @MediaId VARCHAR(100) = NULL, @PicUrl NVARCHAR(200) = NULL, @SendType INT, @MID INT
AS
BEGIN
    INSERT INTO [dbo].[tblWxMsgPost] ([WXID],[UserOpenID],[MsgType],[Event],[SessionFrom],[WXContent],[MsgId],[MediaId],[PicUrl],[SendType],[M_ID],[CreateTime])
    VALUES (@WXID, @UserOpenID, @MsgType, @Event, @SessionFrom, @WXContent, @MsgId, @MediaId, @PicUrl, @SendType, @MID, GETDATE());
END
GO

-- Content, here and below, is the customer's head-image url.
CREATE PROCEDURE [dbo].[SpSelectWxMsgPostList]
    @WXID VARCHAR(100), @MID INT, @NowMaxID INT
AS
BEGIN
    SELECT m.[UserOpenID], m.[WXContent], m.[MediaId],
        (SELECT MAX(c.[CustomHeadUrl]) FROM [dbo].[tblCustomUsers] c WHERE c.[CustomWXID] = m.[WXID] AND c.[CustomOpenID] = m.[UserOpenID]) AS [Content],
        m.[PicUrl], m.[CreateTime], m.[WMID]
    FROM [dbo].[tblWxMsgPost] m
    WHERE m.[WXID] = @WXID AND m.[M_ID] = @MID AND m.[WMID] > @NowMaxID
    ORDER BY m.[WMID];
    SELECT MAX([WMID]) AS [maxID] FROM [dbo].[tblWxMsgPost] WHERE [WXID] = @WXID AND [M_ID] = @MID AND [WMID] > @NowMaxID;
END
GO

-- Messages are numbered from the newest (1); rows @begin to @end come oldest first.
CREATE PROCEDURE [dbo].[SpSelectWxMsgPostsByID]
    @WXID VARCHAR(100), @M_ID INT, @UserOpenID VARCHAR(100), @begin INT, @end INT
AS
BEGIN
    SELECT [MsgType],[Event],[SessionFrom],[WXContent],[MediaId],[PicUrl],[SendType],[Content],[MsgId],[CreateTime],[WMID]
    FROM (SELECT m.[MsgType], m.[Event], m.[SessionFrom], m.[WXContent], m.[MediaId], m.[PicUrl], m.[SendType],
            (SELECT MAX(c.[CustomHeadUrl]) FROM [dbo].[tblCustomUsers] c WHERE c.[CustomWXID] = m.[WXID] AND c.[CustomOpenID] = m.[UserOpenID]) AS [Content],
            m.[MsgId], m.[CreateTime], m.[WMID], ROW_NUMBER() OVER (ORDER BY m.[WMID] DESC) AS [RowNo]
        FROM [dbo].[tblWxMsgPost] m
        WHERE m.[WXID] = @WXID AND m.[M_ID] = @M_ID AND m.[UserOpenID] = @UserOpenID) AS t
    WHERE [RowNo] BETWEEN @begin AND @end
    ORDER BY [WMID];
END
GO

CREATE PROCEDURE [dbo].[SpSelectNewMsgOfChat]
    @WMID INT, @UserOpenID VARCHAR(100), @MID INT, @WXID VARCHAR(100)
AS
BEGIN
    SELECT m.[MsgType], m.[Event], m.[SessionFrom], m.[WXContent], m.[MediaId], m.[PicUrl], m.[SendType],
        (SELECT MAX(c.[CustomHeadUrl]) FROM [dbo].[tblCustomUsers] c WHERE c.[CustomWXID] = m.[WXID] AND c.[CustomOpenID] = m.[UserOpenID]) AS [Content],
        m.[MsgId], m.[CreateTime], m.[WMID]
    FROM [dbo].[tblWxMsgPost] m
    WHERE m.[WXID] = @WXID AND m.[M_ID] = @MID AND m.[UserOpenID] = @UserOpenID AND m.[WMID] > @WMID
    ORDER BY m.[WMID];
END
GO

-- Only where that app is one of the member's.
CREATE PROCEDURE [dbo].[SpCheckCustomUsers]
    @CustomWXID VARCHAR(100), @CustomOpenID VARCHAR(100), @MID INT
AS
BEGIN
    SELECT c.[CustomHeadUrl] FROM [dbo].[tblCustomUsers] c
    WHERE c.[CustomWXID] = @CustomWXID AND c.[CustomOpenID] = @CustomOpenID
        AND EXISTS (SELECT 1 FROM [dbo].[tblUserConfig] u WHERE u.[WXID] = c.[CustomWXID] AND u.[M_ID] = @MID);
END
GO

-- Conversations of the member with machine code @UserGUID whose newest message is the customer's,
-- newest first.
CREATE PROCEDURE [dbo].[SpSelectNewMsgOfIndex]
    @UserGUID VARCHAR(100)
AS
BEGIN
    SELECT [WXID],[UserOpenID],[MsgType],[Event],[SessionFrom],[WXContent],[MsgId],[MediaId],[PicUrl],[CreateTime],[WMID]
    FROM (SELECT m.*, ROW_NUMBER() OVER (PARTITION BY m.[WXID], m.[UserOpenID] ORDER BY m.[WMID] DESC) AS [RowNo]
        FROM [dbo].[tblWxMsgPost] m JOIN [dbo].[tblMembers] b ON b.[MID] = m.[M_ID]
        WHERE b.[MACID] = @UserGUID) AS t
    WHERE [RowNo] = 1 AND [SendType] = 0
    ORDER BY [WMID] DESC;
END
GO

CREATE PROCEDURE [dbo].[SpSelectNewMsgOfList]
    @WXID VARCHAR(100), @UserGUID VARCHAR(100)
AS
BEGIN
    SELECT [WXID],[UserOpenID],[MsgType],[Event],[SessionFrom],[WXContent],[MsgId],[MediaId],[PicUrl],[CreateTime],[WMID]
    FROM (SELECT m.*, ROW_NUMBER() OVER (PARTITION BY m.[UserOpenID] ORDER BY m.[WMID] DESC) AS [RowNo]
        FROM [dbo].[tblWxMsgPost] m JOIN [dbo].[tblMembers] b ON b.[MID] = m.[M_ID]
        WHERE b.[MACID] = @UserGUID AND m.[WXID] = @WXID) AS t
    WHERE [RowNo] = 1 AND [SendType] = 0
    ORDER BY [WMID] DESC;
END
GO
