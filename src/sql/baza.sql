-- Baza rozliczeń Paka na SQL Server: tabele, widok vRozliczenia i procedura spEDEKLARACJA,
-- z których korzystają Rozliczenie(id, SqlConnection) i DbFeeder.
-- Uruchom w pustej bazie, np.: sqlcmd -S serwer -d Paka -f 65001 -i baza.sql (plik w UTF-8)

CREATE TABLE tWERSJA_ROZLICZEN (
	id int NOT NULL CONSTRAINT PK_tWERSJA_ROZLICZEN PRIMARY KEY,
	c_podpis_cyfrowy char(1) NULL
)
GO

CREATE TABLE tRozliczenia (
	id int NOT NULL CONSTRAINT PK_tRozliczenia PRIMARY KEY,
	id_wersji int NOT NULL CONSTRAINT FK_tRozliczenia_tWERSJA_ROZLICZEN REFERENCES tWERSJA_ROZLICZEN (id),
	nazwa nvarchar(250) NOT NULL,
	dane nvarchar(max) NOT NULL,	-- XML rozliczenia
	c_charakter char(1) NULL	-- 'k': korekta
)
GO

CREATE TABLE tEDEKLARACJE (
	id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tEDEKLARACJE PRIMARY KEY,
	id_rozliczenia int NOT NULL CONSTRAINT FK_tEDEKLARACJE_tRozliczenia REFERENCES tRozliczenia (id),
	sNazwa varchar(100) NULL,
	dtUtworzenia datetime NULL,
	dtModyfikacji datetime NULL,
	tDeklaracjaUtworzona nvarchar(max) NULL,
	tDeklaracjaWysylka nvarchar(max) NULL,
	iStatusNumer int NULL,
	sStatusOpis nvarchar(1000) NULL,
	sNumerReferencyjny varchar(100) NULL,
	tTrescUPO nvarchar(max) NULL,
	sStatusElfina nvarchar(30) NULL,
	cTrybRoboczy char(1) NULL,
	sXSLT varchar(100) NULL,
	sId_edekl varchar(50) NULL,
	sOkres nvarchar(100) NULL,
	sPodatnik nvarchar(250) NULL,
	sCharakter varchar(20) NULL,
	cPodpis_cyfrowy char(1) NULL
)
GO

-- Jeden wiersz na każdą zapisaną e-deklarację rozliczenia, albo jeden z id_edeklaracji NULL.
CREATE VIEW vRozliczenia AS
	SELECT ro.id, ro.nazwa, ro.dane, ed.id AS id_edeklaracji
	FROM tRozliczenia ro
	LEFT JOIN tEDEKLARACJE ed ON ed.id_rozliczenia = ro.id
GO

-- Zapisuje stan e-deklaracji po każdej akcji: wstawia wiersz, gdy @id_edeklaracji jest NULL,
-- inaczej zmienia ten wiersz; @idout zwraca id wiersza.
CREATE PROCEDURE spEDEKLARACJA
	@id_rozliczenia int,
	@id_edeklaracji int,
	@sAkcja varchar(20),
	@tdane ntext,
	@sNazwa varchar(100),
	@sNumerReferencyjny varchar(100),
	@iStatusNumer int,
	@sStatusOpis varchar(1000),
	@tTrescUPO ntext,
	@cTrybRoboczy char(1),
	@sXSLT varchar(100),
	@sId_edekl varchar(50),
	@sOkres varchar(100),
	@sPodatnik varchar(250),
	@sCharakter varchar(20),
	@cPodpis_cyfrowy char(1),
	@idout int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @dane nvarchar(max), @upo nvarchar(max), @status nvarchar(30)
	SET @dane = CAST(@tdane AS nvarchar(max))
	SET @upo = CAST(@tTrescUPO AS nvarchar(max))
	SET @status = CASE @sAkcja
		WHEN 'utworz' THEN N'utworzona'
		WHEN 'podpisz' THEN N'podpisana'
		WHEN 'autoryzuj' THEN N'autoryzowana'
		WHEN 'wyslij' THEN N'przetwarzana'
		WHEN 'pobierz UPO' THEN N'złożona'
	END

	IF @id_edeklaracji IS NULL
	BEGIN
		INSERT INTO tEDEKLARACJE (id_rozliczenia, sNazwa, dtUtworzenia, tDeklaracjaUtworzona, tDeklaracjaWysylka,
			iStatusNumer, sStatusOpis, sNumerReferencyjny, tTrescUPO, sStatusElfina, cTrybRoboczy, sXSLT, sId_edekl,
			sOkres, sPodatnik, sCharakter, cPodpis_cyfrowy)
		VALUES (@id_rozliczenia, @sNazwa, GETDATE(),
			CASE WHEN @sAkcja = 'utworz' THEN @dane END, CASE WHEN @sAkcja = 'utworz' THEN NULL ELSE @dane END,
			@iStatusNumer, @sStatusOpis, @sNumerReferencyjny, @upo, @status, @cTrybRoboczy, @sXSLT, @sId_edekl,
			@sOkres, @sPodatnik, @sCharakter, @cPodpis_cyfrowy)
		SET @idout = SCOPE_IDENTITY()
	END
	ELSE
	BEGIN
		UPDATE tEDEKLARACJE SET
			sNazwa = @sNazwa,
			dtModyfikacji = GETDATE(),
			tDeklaracjaUtworzona = CASE WHEN @sAkcja = 'utworz' THEN @dane ELSE tDeklaracjaUtworzona END,
			tDeklaracjaWysylka = CASE WHEN @sAkcja = 'utworz' THEN tDeklaracjaWysylka ELSE @dane END,
			iStatusNumer = @iStatusNumer,
			sStatusOpis = @sStatusOpis,
			sNumerReferencyjny = @sNumerReferencyjny,
			tTrescUPO = @upo,
			sStatusElfina = @status,
			cTrybRoboczy = @cTrybRoboczy,
			sXSLT = @sXSLT,
			sId_edekl = @sId_edekl,
			sOkres = @sOkres,
			sPodatnik = @sPodatnik,
			sCharakter = @sCharakter,
			cPodpis_cyfrowy = @cPodpis_cyfrowy
		WHERE id = @id_edeklaracji
		SET @idout = @id_edeklaracji
	END
END
GO
