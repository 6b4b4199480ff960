/*
 * Holds SQL Server scripts as static strings: DDL for the interface tables that carry pharmacy
 * data out, a table type and a stored procedure that merge a product catalog into
 * tblProductPackSize, scripts that fill a monthly AMC table, and procedures that rebuild the
 * capture triggers. Data moves in two directions. Catalog rows come in through the
 * CatalogTableType parameter and are merged into tblProductPackSize. The triggers copy pharmacy
 * transactions into the intf_* tables, each row starting with sync_status 0. The table type has to
 * exist before UpdateProductPackSize can be created, because the procedure's parameter is declared
 * with it.
 */
namespace RxSolutionSyncApp.APISyncTasks
{
    partial class NpcBatchFile
    {
       private static string proc_updatePackSize = @"CREATE PROCEDURE [dbo].[UpdateProductPackSize](@Catalog_Details [dbo].[CatalogTableType] READONLY, @Healthfacility int)
AS
BEGIN

	--Delete duplicates
	;WITH CTE AS  
	(  
	   SELECT*, ROW_NUMBER() over (PARTITION BY [genericName_ID]
		 ,[ProductCode_ID]
		,[GenericName_str]
		,[StrengthUnit_Str]
		,[Form_str]
		,[Route_str]
		,[Cost_mon]
		,[PackSizeUnit_str]
		,[QtyOnHand_int]
		,[DispensingUnit_str]
		,[StrengthValue_dbl]
		,[InstitutionEDL_bol]
		,[Description_str]
		,[PackSizeValue_dbl]
		,[DispensingValue_dbl]
		,[Combinations_int]
		,[packDescription_Str]
		,[dispensingForm_str]
		,[canBreakUnit]
		,[dispensedUnit_str]
		,[dispensedValue_dbl]
		,[rxLevel_str]
		,[strengthExtraDescription_str]
		,[ICN_str]
		,[NSN_str]
		,[FMSCode_str]
		,[Status_str]
		,[MinStockSet_int]
		,[Bin_str]
		,[Refrigerated_bol]
		,[StrengthValue_int]
		,[TradeName_str]
		,[StockLevel_int]
		,[VEN_str]
		,[Supplement_bol]
		,[Injectable_bol]
		,[LastUpdate_dat]
		,[LevelOfUse_str]
		,[MinStockCalc_int]
		,[LastReceipt_dat]
		,[DDDValue_int]
		,[LastUpdateBy_str]
		,[BarCode_str]
		,[AvgDailyConsumption_int]
		,[InstLevelOfUse_str]
		,[FormCode_str]
		,[ForecastingPeriod_str]
		,[ReOrderStatus_str]
		,[Group1_str]
		,[PackSize_str]
		,[ReviewLevel_bol]
		,[Recurrent_bol]
		,[Schedule_int]
		,[QtyOnRequest_int]
		,[UseGenericNameInDescription_bol]
		,[MaxStockSet_int]
		,[ShippingPack_int]
		,[OrderType_str]
		,[ATC_str]
		,[WHOClassification_str]
		,[OldProductCode]
		,[StrenghtUnit_str]
		,[ProcurementPeriod_str]
		,[ICD10Code_str]
		,[Supplement_str]
		,[OldICN_str]
		,[PTCDeleted_dat]
		,[GenericCode_str]
		,[StorageTemp_str]
		,[PTCIncluded_dat]
		,[MaxStockCalc_int]
		,[StorageConditions_str]
		,[LeadTime_str]
		,[SafetyStockSet_int]
		,[QtyOnOrder_int]
		--,[PTCDecision_mem]
		,[ItemBugdet_mon]
		,[Strength_str]
		,[LastUpdateBy_dbl]
		,[SafetyStockCalc_Int]
		,[Group2_str]
		,[BasicUnit_int]
		,[DDDUnit_str]
		,[WHOLevel_str]
		,[ABC_str]
		,[StockLevelPot_int]
		,[ProcurementPeriod_int]
		,[ProductCode7_str]
		,[LastOrder_dat]
		,[LastIssue_dat]
		,[LeadTime_int]
		,[DMO_str]
		,[Restriction_str]
		,[AutoOrder_bol]
		,[QtyOnHold_int]
		,[ProvincialEDL_bol]
		,[ContractCode_str]
		,[MaxStockAvailableInBudget_int]
		,[MaxStockAvailableInBudget_int]
		,[NationalEDL_bol]
		,[PackSizeCode_str]
		,[PackSizeCode_str]
		,[ReviewedItemBudget_mon]
		,[EarliestExpiry_dat]
		,[LastReview_dat]
		,[Paediatric_bol]
		,[StrengthCode_str]
		,[UnitsOnHand_dbl]
		,[PackContainer_str]
		,[PrescriberUnits_ID]
		,[ManageStockLevel_bol]
		,[Keep]
		,[Administration_str]
		,[StrengthRangePackCoefficient_dbl]
		,[Avg_Lag_dbl]
		,[ATC3_str]
		,[IsAvailableForDispensing_Bol]
		,[PercMarkup_dbl]
		,[LockedForIssuing_bol]
		,[NationallyControlledProduct_bol]
		,[NationallyControlledProduct_bol]
		,[Notes_str]
		,[ProductReportCode]
		,[loadStatus]
		,[loadDate]
		,[modifiedDate]
		,[load_id] ORDER BY [productPackSize_ID]) as counts  
	   FROM [dbo].[tblProductPackSize]
   
	)  
	DELETE FROM CTE WHERE counts >1

	SET NOCOUNT ON;
	DECLARE @floatvalue float =1;
	DECLARE @institutionalbool bit =0;

	DECLARE @Message varchar(MAX)
    DECLARE @Severity INT
    DECLARE @State SMALLINT 
	DECLARE @ProductResult varchar(MAX)

	
	BEGIN TRY 
	
	-- SET @ProductResult = (SELECT CONVERT(SOURCE.FormCode_str , VARCHAR(20)) , CONVERT(SOURCE.GenericCode_str , VARCHAR(20)) , CONVERT(SOURCE.StrengthCode_str  , VARCHAR(20)) FROM @Catalog_Details)
    ;WITH CTE AS
	(
	SELECT               
	CASE
		WHEN [GenericCode_str] COLLATE DATABASE_DEFAULT IS NULL THEN '' 
		ELSE [GenericCode_str]
	END [GenericCode_str],

	CASE
		WHEN [FormCode_str] COLLATE DATABASE_DEFAULT IS NULL THEN '' 
		ELSE [FormCode_str]
	END [FormCode_str],
	
	CASE
		WHEN [PackSizeCode_str] COLLATE DATABASE_DEFAULT IS NULL THEN '' 
		ELSE PackSizeCode_str
	END [PackSizeCode_str],
	CASE
		WHEN [StrengthCode_str] COLLATE DATABASE_DEFAULT IS NULL THEN '' 
		ELSE [StrengthCode_str]
	END [StrengthCode_str],
	
	[GenericName_str],
	[StrengthUnit_Str],
	[Form_str] ,
	[Route_str],
	[PackSizeUnit_str],
	[DispensingUnit_str],
	[StrengthValue_dbl],
	[PackSizeValue_dbl],
	[DispensingValue_dbl],
	[dispensingForm_str],
	[dispensedUnit_str],
	[dispensedValue_dbl],
	[ICN_str],
	[CN_str],
	[Refrigerated_bol] ,
	[Supplement_bol],
	[Injectable_bol],
	[LastUpdate_dat] ,
	[LastUpdateBy_str] ,
	[PackSize_str],
	[ShippingPack_int],
	[ATC_str],
	[StorageTemp_str],
	[StorageConditions_str],
	[Administration_str] ,
	[Group1_str] ,
	[Group2_str],
	[Strength_str] ,
	[TradeName_Str] ,
	[Cost_mon] ,
	[ContractCode_str] ,
	[Code] ,
	[itemClass] ,
	[Strength_Display] ,
	[Route_Name],
	[WHOClassification_str],
	[VenGeneralHospitalName],
	[VenRegionalReferalName], 
	[VenNationalReferalName],
	[VenHC4Name],
	[VenHC3Name],
	[VenHC2Name]
	FROM @Catalog_Details
	)

	--MERGE [TEST].[dbo].[TEST] AS TARGET USING CTE AS SOURCE
	--ON TARGET.[GenericCode_str] = SOURCE.[GenericCode_str]
	MERGE [dbo].[tblProductPackSize] AS TARGET USING CTE AS SOURCE
		ON TARGET.ProductReportCode = CASE WHEN SOURCE.itemClass='D' THEN SOURCE.Code WHEN LEFT(SOURCE.Code,3) = 'LAB' THEN SOURCE.Code ELSE 'LAB'+SOURCE.Code END
	WHEN MATCHED AND TARGET.ProductReportCode = CASE WHEN SOURCE.itemClass='D' THEN SOURCE.Code WHEN LEFT(SOURCE.Code,3) = 'LAB' THEN SOURCE.Code ELSE 'LAB'+SOURCE.Code END
	THEN

		UPDATE

			SET 
			TARGET.GenericCode_str = SOURCE.GenericCode_str,
			TARGET.FormCode_str = SOURCE.FormCode_str,
			TARGET.PackSizeCode_str =SOURCE.PackSizeCode_str,
			TARGET.StrengthCode_str =SOURCE.StrengthCode_str,
			TARGET.ProductCode7_str = SUBSTRING((CONCAT(CAST(SOURCE.FormCode_str AS VARCHAR(20)) , CAST(SOURCE.GenericCode_str AS VARCHAR(20)) , CAST(SOURCE.StrengthCode_str  AS VARCHAR(20)))),1,7),
			TARGET.ProductCode_str = CONCAT(CAST(SOURCE.FormCode_str AS VARCHAR(20)) , CAST(SOURCE.GenericCode_str AS VARCHAR(20)) , CAST(SOURCE.StrengthCode_str  AS VARCHAR(20))),
			TARGET.StrengthRangePackCoefficient_dbl = @floatvalue,
			TARGET.IsAvailableForDispensing_Bol =@floatvalue,
			TARGET.ProductReportCode = CASE WHEN SOURCE.itemClass='D' THEN SOURCE.Code WHEN LEFT(SOURCE.Code,3) = 'LAB' THEN SOURCE.Code ELSE 'LAB'+SOURCE.Code END,
			TARGET.GenericName_str =SOURCE.GenericName_str,
			TARGET.StrengthUnit_Str = SOURCE.StrengthUnit_Str,
			TARGET.Form_str  = SOURCE.Form_str,
			TARGET.Route_str = SOURCE.Route_Name,
			TARGET.PackSizeUnit_str = SOURCE.PackSizeUnit_str,
			TARGET.DispensingUnit_str = SOURCE.DispensingUnit_str,
			TARGET.StrengthValue_dbl = SOURCE.StrengthValue_dbl,
			TARGET.PackSizeValue_dbl = SOURCE.PackSizeValue_dbl,
			TARGET.DispensingValue_dbl = SOURCE.DispensingValue_dbl,
			TARGET.packDescription_Str =SOURCE.GenericName_str+' '+SOURCE.Strength_str+'('+SOURCE.Form_str+')['+SOURCE.PackSize_str +' '+SOURCE.PackSizeUnit_str+']',
			TARGET.dispensingForm_str = SOURCE.dispensingForm_str,
			TARGET.dispensedUnit_str = SOURCE.dispensedUnit_str,
			TARGET.dispensedValue_dbl = SOURCE.dispensedValue_dbl,
			TARGET.strengthExtraDescription_str = SOURCE.GenericName_str+' '+SOURCE.Strength_str+' '+SOURCE.Form_str+' ['+SOURCE.Route_Name+']',
			TARGET.ICN_str = SOURCE.ICN_str,
			TARGET.ECN_str = SOURCE.CN_str,
			TARGET.Refrigerated_bol = SOURCE.Refrigerated_bol,
			TARGET.VEN_str = CASE 
			                   WHEN @Healthfacility=1 
							       THEN SUBSTRING(SOURCE.VenHC2Name,1,1)
							   WHEN @Healthfacility=2  
							       THEN SUBSTRING(SOURCE.VenHC3Name,1,1) 
							   WHEN @Healthfacility = 3
							       THEN SUBSTRING(SOURCE.VenHC4Name,1,1) 
							   WHEN @Healthfacility=4 
							       THEN SUBSTRING(SOURCE.VenGeneralHospitalName ,1,1)  
							   WHEN @Healthfacility =5 
							       THEN SUBSTRING(SOURCE.VenRegionalReferalName,1,1) 
							  ELSE SUBSTRING(SOURCE.VenNationalReferalName,1,1) 
                            END,
			TARGET.Supplement_bol =  SOURCE.Supplement_bol,
			TARGET.Injectable_bol  =SOURCE.Injectable_bol,
			TARGET.LastUpdate_dat = SOURCE.LastUpdate_dat,
			TARGET.LastUpdateBy_str = SOURCE.LastUpdateBy_str,
			TARGET.PackSize_str = SOURCE.PackSize_str,
			TARGET.ShippingPack_int = SOURCE.ShippingPack_int,
			TARGET.ATC_str = SOURCE.ATC_str,
			TARGET.WHOClassification_str = SOURCE.WHOClassification_str,
			TARGET.StorageTemp_str = SOURCE.StorageTemp_str,
			TARGET.StorageConditions_str = SOURCE.StorageConditions_str,
			TARGET.Administration_str = SOURCE.Administration_str,
			--TARGET.InstitutionEDL_bol = @institutionalbool,
			TARGET.Group1_str = SOURCE.Group1_str,
			TARGET.Group2_str = SOURCE.Group2_str,
			TARGET.Strength_str = SOURCE.Strength_str,
			TARGET.TradeName_Str = SOURCE.TradeName_Str,
			TARGET.Description_str = 
			CASE 
				WHEN ISNULL(SOURCE.TradeName_Str,'') != 'na' THEN 
						ISNULL(SOURCE.GenericName_str, '') + ' ' 
						+ ISNULL(SOURCE.Strength_Display,'') +'('+ ISNULL(SOURCE.Form_str,'') +')['+ISNULL(SOURCE.PackSize_str,'') + ' '
						+ ISNULL(SOURCE.dispensingForm_str,'') +']'+ ISNULL(SOURCE.TradeName_Str, '')
			ELSE
				ISNULL(SOURCE.GenericName_str,'') + ' ' + ISNULL(SOURCE.Strength_Display,'') +'('+ ISNULL(SOURCE.Form_str,'') +')['+ISNULL(SOURCE.PackSize_str,'') + ' '+ ISNULL(SOURCE.dispensingForm_str,'')+']'
			END,
            TARGET.Cost_mon = SOURCE.Cost_mon,
			TARGET.ContractCode_str =SOURCE.ContractCode_str
		
		WHEN NOT MATCHED THEN 
			INSERT
			(
			GenericCode_str,
			FormCode_str,
			PackSizeCode_str,
			StrengthCode_str,
			ProductCode7_str,
			ProductCode_str,
			StrengthRangePackCoefficient_dbl,
			IsAvailableForDispensing_Bol,
			ProductReportCode,
			GenericName_str,
			StrengthUnit_Str,
		    Form_str,
			Route_str,
			PackSizeUnit_str,
			DispensingUnit_str,
			StrengthValue_dbl,
			PackSizeValue_dbl,
			DispensingValue_dbl,
			packDescription_Str,
			dispensingForm_str,
			dispensedUnit_str,
			dispensedValue_dbl,
			strengthExtraDescription_str,
			ICN_str,
		    ECN_str,
			Refrigerated_bol,
			VEN_str,
			Supplement_bol,
			Injectable_bol,
			LastUpdate_dat,
			LastUpdateBy_str,
			PackSize_str,
			ShippingPack_int,
			ATC_str,
			WHOClassification_str,
			StorageTemp_str,
			StorageConditions_str,
			Administration_str,
			InstitutionEDL_bol,
			Group1_str,
			Group2_str,
			Strength_str,
			TradeName_Str,
			description_str,
			DMO_str,
			Cost_mon,
			ContractCode_str
			)
			VALUES
			 (
		    SOURCE.GenericCode_str,
			SOURCE.FormCode_str,
			SOURCE.PackSizeCode_str,
			SOURCE.StrengthCode_str,
			SUBSTRING((CONCAT(CAST(SOURCE.FormCode_str AS VARCHAR(20)) , CAST(SOURCE.GenericCode_str AS VARCHAR(20)) , CAST(SOURCE.StrengthCode_str  AS VARCHAR(20)))),1,7),
			CONCAT(CAST(SOURCE.FormCode_str AS VARCHAR(20)) , CAST(SOURCE.GenericCode_str AS VARCHAR(20)) , CAST(SOURCE.StrengthCode_str  AS VARCHAR(20))),
			@floatvalue,
			@floatvalue,
			CASE WHEN SOURCE.itemClass='D' THEN SOURCE.Code WHEN LEFT(SOURCE.Code,3) = 'LAB' THEN SOURCE.Code ELSE 'LAB'+ SOURCE.Code END,
			SOURCE.GenericName_str,
			SOURCE.StrengthUnit_Str,
			SOURCE.Form_str,
			SOURCE.Route_Name,
			SOURCE.PackSizeUnit_str,
			SOURCE.DispensingUnit_str,
			SOURCE.StrengthValue_dbl,
			SOURCE.PackSizeValue_dbl,
			SOURCE.DispensingValue_dbl,
			SOURCE.GenericName_str+' '+SOURCE.Strength_str+'('+SOURCE.Form_str+')['+SOURCE.PackSize_str +' '+SOURCE.PackSizeUnit_str+']',
			SOURCE.dispensingForm_str,
			SOURCE.dispensedUnit_str,
			SOURCE.dispensedValue_dbl,
			SOURCE.GenericName_str+' '+SOURCE.Strength_str+' '+SOURCE.Form_str+' ['+SOURCE.Route_Name+']',
			SOURCE.ICN_str,
			SOURCE.CN_str,
			SOURCE.Refrigerated_bol,
			            CASE 
		                      WHEN @Healthfacility=1 
							      THEN SUBSTRING(SOURCE.VenHC2Name,1,1)
							   WHEN @Healthfacility=2  
							       THEN SUBSTRING(SOURCE.VenHC3Name,1,1) 
							   WHEN @Healthfacility = 3
							       THEN SUBSTRING(SOURCE.VenHC4Name,1,1) 
							   WHEN @Healthfacility=4 
							       THEN SUBSTRING(SOURCE.VenGeneralHospitalName ,1,1)  
							   WHEN @Healthfacility =5 
							       THEN SUBSTRING(SOURCE.VenRegionalReferalName,1,1) 
							  ELSE SUBSTRING(SOURCE.VenNationalReferalName,1,1) 
			            END,
			SOURCE.Supplement_bol,
			SOURCE.Injectable_bol,
			SOURCE.LastUpdate_dat,
			SOURCE.LastUpdateBy_str,
			SOURCE.PackSize_str,
			SOURCE.ShippingPack_int,
			SOURCE.ATC_str,
			SOURCE.WHOClassification_str,
			SOURCE.StorageTemp_str,
			SOURCE.StorageConditions_str,
			SOURCE.Administration_str,
			@institutionalbool,
			SOURCE.Group1_str,
			SOURCE.Group2_str,
			SOURCE.Strength_str,
			SOURCE.TradeName_Str,
			CASE 
				WHEN ISNULL(SOURCE.TradeName_Str,'') != 'na' THEN 
						ISNULL(SOURCE.GenericName_str, '') + ' ' 
						+ ISNULL(SOURCE.Strength_Display,'') +'('+ ISNULL(SOURCE.Form_str,'') +')['+ISNULL(SOURCE.PackSize_str,'') + ' '
						+ ISNULL(SOURCE.dispensingForm_str,'') +']'+ ISNULL(SOURCE.TradeName_Str, '')
			ELSE
				ISNULL(SOURCE.GenericName_str,'') + ' ' + ISNULL(SOURCE.Strength_Display,'') +'('+ ISNULL(SOURCE.Form_str,'') +')['+ISNULL(SOURCE.PackSize_str,'') + ' '+ ISNULL(SOURCE.dispensingForm_str,'')+']'
			END,
			SOURCE.itemClass,
			SOURCE.Cost_mon,
			SOURCE.ContractCode_str
		  );
	--WHEN NOT MATCHED
	--	THEN 
	--		INSERT
	--			(FormCode_str , GenericCode_str, StrengthCode_str,[Final_product] )
	--			VALUES
	--			(SOURCE.FormCode_str , SOURCE.GenericCode_str, SOURCE.StrengthCode_str,CONCAT(SOURCE.FormCode_str , SOURCE.GenericCode_str, SOURCE.StrengthCode_str, SOURCE.PackSizeCode_str)	);
	END TRY  
	BEGIN CATCH 
		  --SET @Message = CONCAT(ERROR_MESSAGE(), ERROR_LINE())
		  --SET @Severity = ERROR_SEVERITY()
		  --SET @State = ERROR_STATE()

		--INSERT INTO [TEST].[dbo].[DB_Errors]
			--VALUES
		    --(@Message, @Severity, @State, GETDATE()) 
		   
		 --code to run if an error occurs
		--is generated in try
		THROW;
	END CATCH
END";

       /// <summary>
       /// Runs as a single batch. Each of the twelve intf_* tables is created only when sys.objects
       /// has no user table of that name, so existing tables and their data are left alone. Every
       /// table gets a bigint identity clustered key and a nullable sync_status. intf_conn_status
       /// and intf_store_stock receive their zero default inline. The later ALTERs add a zero
       /// default to the other tables when none is found. intf_facility_order is checked through
       /// sys.columns.default_object_id because its default has no fixed name; the rest are checked
       /// by constraint name through OBJECT_ID. intf_stock_disposed is created here but gets no
       /// ALTER.
       /// </summary>
       public static string tables_create =
@"

IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_conn_status]') AND type in (N'U'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON

CREATE TABLE [dbo].[intf_conn_status](
	[intf_conn_id] [bigint] IDENTITY(1,1) NOT NULL,
	[timestamp] [datetime] NULL,
	[status_date] [date] NULL,
	[status] [int] NULL,
	[add_date] [datetime] NULL,
	[sync_status] [int] NULL DEFAULT ((0)),
PRIMARY KEY CLUSTERED 
(
	[intf_conn_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_facility_order]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_facility_order'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON

CREATE TABLE [dbo].[intf_facility_order](
	[intf_order_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[order_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[supplier_code] [varchar](100) NULL,
	[order_number] [varchar](100) NULL,
	[whs_order_ref] [nvarchar](100) NULL,
	[sync_status] [int] NULL,
PRIMARY KEY CLUSTERED 
(
	[intf_order_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_goods_received]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_goods_received'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON

CREATE TABLE [dbo].[intf_goods_received](
	[intf_grn_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[receipt_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[supplier_code] [varchar](100) NULL,
	[receipt_number] [varchar](100) NULL,
	[order_number] [varchar](100) NULL,
	[expiry_date] [date] NULL,
	[whs_grn_ref] [nvarchar](100) NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_goo__7E6C05E946BA157D] PRIMARY KEY CLUSTERED 
(
	[intf_grn_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_patient_visit]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_patient_visit'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_patient_visit](
	[intf_visit_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_patient_code] [varchar](100) NULL,
	[sex] [varchar](100) NULL,
	[age] [real] NULL,
	[visit_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[product_quantity] [real] NULL,
	[intf_regimen_code] [varchar](100) NULL,
	[patient_category] [varchar](100) NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_pat__62B23F8D80E47397] PRIMARY KEY CLUSTERED 
(
	[intf_visit_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_pharmacy_stock]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_pharmacy_stock'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_pharmacy_stock](
	[intf_pharm_stock_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_pha__91A41BBC5F3D3A59] PRIMARY KEY CLUSTERED 
(
	[intf_pharm_stock_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_adjustment]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_adjustment'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_adjustment](
	[intf_adj_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[adjustment_type] [varchar](100) NULL,
	[adjustment_reason] [varchar](100) NULL,
	[adjustment_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__1FF165053A08D5BC] PRIMARY KEY CLUSTERED 
(
	[intf_adj_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_dispensed]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_dispensed'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_dispensed](
	[intf_disp_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[dispense_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[patient_code] [varchar](512) NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__CB2D0BD0D4E81DC5] PRIMARY KEY CLUSTERED 
(
	[intf_disp_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_disposed]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_disposed'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_disposed](
	[intf_disposed_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[dispose_date] [date] NULL,
	[dispose_reason] [varchar](100) NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[batch_number] [varchar](100) NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__75E5F55FA12EA643] PRIMARY KEY CLUSTERED 
(
	[intf_disposed_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_issue]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_issue'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_issue](
	[intf_issue_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[issue_number] [varchar](100) NULL,
	[requisition_number] [varchar](100) NULL,
	[issue_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__E10842614464DBC2] PRIMARY KEY CLUSTERED 
(
	[intf_issue_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_requisition]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_requisition'))
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_requisition](
	[intf_req_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[requisition_number] [varchar](100) NULL,
	[requisition_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[sync_status] [int] NULL,
	[requisition_item_id] [int] NULL,
 CONSTRAINT [PK__intf_sto__7593C88E288F1F2C] PRIMARY KEY CLUSTERED 
(
	[intf_req_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END



IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_stock_return]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_stock_return')) 
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_stock_return](
	[intf_return_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[return_number] [varchar](100) NULL,
	[return_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__CA3C61F1FE01298C] PRIMARY KEY CLUSTERED 
(
	[intf_return_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[intf_store_stock]') AND type in (N'U'))
--IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'intf_store_stock')) 
BEGIN
SET ANSI_PADDING OFF
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
SET ANSI_PADDING ON
CREATE TABLE [dbo].[intf_store_stock](
	[intf_stock_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL CONSTRAINT [DF__intf_stor__sync___656C112C]  DEFAULT ((0)),
 CONSTRAINT [PK__intf_sto__19738DA9DADB7BCB] PRIMARY KEY CLUSTERED 
(
	[intf_stock_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
END


SET ANSI_PADDING OFF

IF NOT EXISTS(SELECT object_definition(default_object_id) AS definition FROM sys.columns WHERE name ='sync_status' AND object_id = object_id('dbo.intf_facility_order') AND default_object_id <> 0)
	BEGIN
		ALTER TABLE [dbo].[intf_facility_order] ADD  DEFAULT ((0)) FOR [sync_status]
	END

IF OBJECT_ID('DF__intf_good__sync___239E4DCF') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_goods_received] ADD  CONSTRAINT [DF__intf_good__sync___239E4DCF]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_pati__sync___4CA06362') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_patient_visit] ADD  CONSTRAINT [DF__intf_pati__sync___4CA06362]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_phar__sync___4F7CD00D') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_pharmacy_stock] ADD  CONSTRAINT [DF__intf_phar__sync___4F7CD00D]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___52593CB8') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_adjustment] ADD  CONSTRAINT [DF__intf_stoc__sync___52593CB8]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___5535A963') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_dispensed] ADD  CONSTRAINT [DF__intf_stoc__sync___5535A963]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___59063A47') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_disposed] ADD  CONSTRAINT [DF__intf_stoc__sync___59063A47]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___5BE2A6F2') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_issue] ADD  CONSTRAINT [DF__intf_stoc__sync___5BE2A6F2]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___5FB337D6') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_requisition] ADD  CONSTRAINT [DF__intf_stoc__sync___5FB337D6]  DEFAULT ((0)) FOR [sync_status]
END

IF OBJECT_ID('DF__intf_stoc__sync___628FA481') IS NULL 
BEGIN
	ALTER TABLE [dbo].[intf_stock_return] ADD  CONSTRAINT [DF__intf_stoc__sync___628FA481]  DEFAULT ((0)) FOR [sync_status]
END";

        /// <summary>
        /// Creates tblAMC2PIP only when INFORMATION_SCHEMA lists no dbo table of that name. AMC is
        /// decimal(10,6), which leaves 4 digits before the point, so an average of 10000 or more
        /// cannot be stored. Source_id is NOT NULL, and the AMC loader fills it with the TOSnapShot
        /// ID. Sync_Status is nvarchar(20), so the numeric 0 that the loader writes is stored as
        /// the text '0'.
        /// </summary>
        public static string create_amc_table = @"IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'tblAMC2PIP'))
BEGIN
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
CREATE TABLE [dbo].[tblAMC2PIP](
[id][bigint] IDENTITY(1,1) NOT NULL, 
	[ProductCode] [nvarchar](150) NULL,
	[ProductName] [nvarchar](150) NULL,
	[AMC_Date] [datetime] NULL,
	[AMC_Month] [int] NULL,
	[AMC_Year] [int] NULL,
	[AMC] [decimal](10, 6) NULL,
	[Stock_Out_Days][int] NULL,
	[Source_id] [bigint] NOT NULL,
	[Sync_Status] [nvarchar](20) NULL
) ON [PRIMARY]
END";

        /// <summary>
        /// Runs the stock balance procedure over the current calendar month. DATEADD(mm,
        /// DATEDIFF(mm, 0, GETDATE()), 0) gives midnight on the first day of the month and EOMONTH
        /// gives its last day, so a run on any day of a month covers that whole month. EXEC takes
        /// no expressions as parameters, so the two dates go through variables.
        /// </summary>
        public static string amcexecutor = @"
DECLARE @DateFrom date = DATEADD(mm, DATEDIFF(mm, 0, GETDATE()) , 0), @DateTo date = EOMONTH(Getdate())
EXEC	[dbo].[GetStockBalancesBetweenTwoDates]
		@DateFrom = @DateFrom,
		@DateTo = @DateTo,
		@EDL = 0
";

        /// <summary>
        /// Copies the average monthly consumption for the current month into tblAMC2PIP. Only
        /// TOSnapShot rows with AvMC above 0 and a non-empty ProductReportCode are taken; they are
        /// joined to tblProductPackSize on ID = ProductCode_ID. A target row matches for the same
        /// product code, month and year, so a month keeps one row a product. When it matches with a
        /// different AMC and an older Source_id, its AMC, date, stock-out days and Source_id are
        /// overwritten and Sync_Status is set back to 0 so the row is sent again. Stock_Out_Days
        /// uses ISNULL, so a missing OneMthSOs is stored as 0.
        /// </summary>
        public static string loadamcdata = @"WITH CTE AS
(
	SELECT 
		ProductReportCode as Product_code, 
		AvMC AS New_AMC,
		CONVERT(DATE,GETDATE()) AS timestamp,
		MONTH(GETDATE()) as amc_month,
		YEAR(GETDATE()) as amc_year,
		ISNULL(OneMthSOs,0) AS Stock_Out_Days, 
		ID
FROM [dbo].[TOSnapShot] A  INNER JOIN tblProductPackSize B ON A.ID = B.ProductCode_ID WHERE AvMC IS NOT NULL
AND AvMC > 0 AND ProductReportCode IS NOT NULL AND ProductReportCode <> ''
)

MERGE [dbo].[tblAMC2PIP] AS TARGET USING CTE AS SOURCE ON
	TARGET.ProductCode = SOURCE.Product_code AND
	TARGET.AMC_Month = SOURCE.amc_month AND
	TARGET.AMC_Year = SOURCE.amc_year AND
	TARGET.AMC_month = SOURCE.amc_month 

	WHEN MATCHED AND
	TARGET.AMC != SOURCE.New_AMC
	AND TARGET.Source_id < SOURCE.ID
		THEN
			UPDATE
				SET 
					TARGET.AMC = SOURCE.new_amc,
					TARGET.AMC_Date = SOURCE.Timestamp,
					TARGET.sync_status  = 0,
					TARGET.Source_id = SOURCE.ID,
					TARGET.Stock_Out_Days = SOURCE.Stock_Out_Days

	WHEN NOT MATCHED
		THEN
			INSERT
				([ProductCode],[AMC_Date],[AMC_Month],[AMC_Year],[AMC], [Sync_Status], [Stock_Out_Days], [Source_id])
			VALUES
				(SOURCE.Product_code, SOURCE.timestamp, amc_month, amc_year, SOURCE.new_amc, 0,SOURCE.Stock_Out_Days, SOURCE.ID);
";

        public static string createuserdefinedtable = @"
CREATE TYPE [dbo].[CatalogTableType] AS TABLE(
	[GenericCode_str] [nvarchar](5) NULL,
	[FormCode_str] [nvarchar](4) NULL,
	[PackSizeCode_str] [nvarchar](4) NULL,
	[StrengthCode_str] [nvarchar](4) NULL,
	[GenericName_str] [nvarchar](255) NULL,
	[StrengthUnit_Str] [nvarchar](50) NULL,
	[Form_str] [nvarchar](100) NULL,
	[Route_str] [nvarchar](10) NULL,
	[PackSizeUnit_str] [nvarchar](50) NULL,
	[DispensingUnit_str] [nvarchar](50) NULL,
	[StrengthValue_dbl] [float] NULL,
	[PackSizeValue_dbl] [float] NULL,
	[DispensingValue_dbl] [float] NULL,
	[dispensingForm_str] [nvarchar](50) NULL,
	[dispensedUnit_str] [nvarchar](50) NULL,
	[dispensedValue_dbl] [float] NULL,
	[ICN_str] [nvarchar](13) NULL,
	[CN_str] [nvarchar](13) NULL,
	[Refrigerated_bol] [bit] NULL,
	[Supplement_bol] [bit] NULL,
	[Injectable_bol] [bit] NULL,
	[LastUpdate_dat] [datetime] NULL,
	[LastUpdateBy_str] [nvarchar](75) NULL,
	[PackSize_str] [nvarchar](50) NULL,
	[ShippingPack_int] [int] NULL,
	[ATC_str] [nvarchar](7) NULL,	
	[StorageTemp_str] [nvarchar](2) NULL,
	[StorageConditions_str] [nvarchar](255) NULL,
	[Administration_str] [nvarchar](25) NULL,
	[Group1_str] [nvarchar](300) NULL,
	[Group2_str] [nvarchar](300) NULL,
	[Strength_str] [nvarchar](100) NULL,
	[TradeName_Str] [nvarchar](80) NULL,
	[Cost_mon] [money] NULL,
	[ContractCode_str] [nvarchar](13) NULL,
	[Code] [nvarchar](100) NULL,
	[itemClass] [nvarchar](100) NULL,
	[Strength_Display] [nvarchar](100) NULL,
	[Route_Name] [nvarchar](10) NULL,
	[WHOClassification_str] [nvarchar](300) NULL,
	[VenGeneralHospitalName] [nvarchar](50) NULL,
	[VenRegionalReferalName] [nvarchar](50) NULL, 
	[VenNationalReferalName] [nvarchar](50) NULL,
	[VenHC4Name] [nvarchar](50) NULL,
	[VenHC3Name] [nvarchar](50) NULL,
	[VenHC2Name] [nvarchar](50) NULL,
	[levelOfCare] [int] NULL,
	[LevelOfCareName] [nvarchar](50) NULL
)

";

        /// <summary>
        /// Defines RXTriggerProcedure. It keeps each trigger's CREATE TRIGGER text in a variable,
        /// then drops any trigger with that name and runs the text through EXEC. CREATE TRIGGER
        /// must open its own batch, which is why the text goes through EXEC. The triggers copy
        /// TblAudit, TblAuditDispensing, tblDemanderStock, TblProductVariance, TblRequisitionItems,
        /// TblReturnsItems and TblProductBatch changes into the intf_* tables. They map the product
        /// to its ProductReportCode and mostly skip rows where it is NULL. Patient codes are stored
        /// as 32 hex characters of an MD5 hash. An adjustment from 10 to 7 becomes quantity -3 with
        /// type NEGATIVE. An empty CATCH discards errors raised in each TRY.
        /// </summary>
        private static string Rx_Trigger_Procedure = @"CREATE PROCEDURE RXTriggerProcedure
AS
BEGIN
  SET NOCOUNT ON;

  DECLARE @TriggerPatientVisit NVARCHAR(max);
  DECLARE @TriggerStockDispensed NVARCHAR(max);
  DECLARE @GoodsReceived NVARCHAR(max);
  DECLARE @PharmacyStock NVARCHAR(max);
  DECLARE @StockAdjustment NVARCHAR(max);
  DECLARE @StockIssue NVARCHAR(max);
  DECLARE @StockRequisitionDelete NVARCHAR(max);
  DECLARE @StockRequisitionInsert NVARCHAR(max);
  DECLARE @StockRequisitionUpdate NVARCHAR(max);
  DECLARE @StoreReturn NVARCHAR(max);
  DECLARE @StoreReturnItems NVARCHAR(max);
  DECLARE @DemanderReturn NVARCHAR(max);
  DECLARE @StoreStock NVARCHAR(max);
  DECLARE @FacilityOrder NVARCHAR(max);
  DECLARE @CheckDataToLoad  NVARCHAR(max);

  SET @TriggerPatientVisit = N'CREATE TRIGGER [dbo].[trig_rx_patient_visit]
ON [dbo].[TblAuditDispensing] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;

-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @sex as Varchar(100)
	DECLARE @age as int
	DECLARE @visit_date as datetime
	DECLARE @product_code as int
	DECLARE @unit_code as nvarchar(100)
	DECLARE @batch_number as Varchar(100)
	DECLARE @quantity as int
	DECLARE @art_start_date as datetime
	DECLARE @regimen_code as Varchar(100)
	DECLARE @patient_category as Varchar(100)
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @operation as Varchar(10)
	DECLARE @Reference_str as Varchar(100)
	DECLARE @Count as int
	DECLARE @patient_code as varchar(100)
	DECLARE @patientcode as varchar(100)
	DECLARE @HashThis varchar(255)
	DECLARE @ProductCode as varchar(100)
	DECLARE @Supplier as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	
	SET @timestamp = getdate()
	SET @add_date= @timestamp
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
	ELSE
BEGIN
-- trigger treats insert and update as same, so we can make it clear here 
  
--Capturing Insert Operation
     IF @operation = ''Inserted''
			BEGIN TRY
				DECLARE @Reference VARCHAR(100)
				DECLARE @Type_str VARCHAR(100)
				DECLARE @data VARCHAR(1000)

				SELECT @Reference = inserted.Reference_str, @Type_str =inserted.Type_str from inserted
											 
					IF @Reference NOT LIKE ''%REQ%'' OR @Type_str <> ''I''
						BEGIN				
							SELECT @product_code = I.ProductCode_ID, @Reference_str = I.Reference_str, @visit_date= I.Date_dat, @quantity = I.Quantity_int FROM INSERTED I WHERE I.Type_str=''S''
							--SELECT @age= datediff(hour,p.personDOB_Dat,getdate())/8766,@sex = p.personGender_Str,@patient_category = Classification_str, @patient_code = P.personRefNoCurrent_str from tblperson p where p.personRefNoCurrent_str = substring(right(rtrim(@Reference_str),14),1,12)
							SELECT @batch_number = [dbo].[TblAudit].[BatchNumber_str] FROM [dbo].[TblAudit] WHERE ProductCode_ID = @product_code
							SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 

							SELECT @age=A.[PersonAge_int], @sex=C.personGender_Str, @patient_code=C.personRefNoCurrent_str FROM INSERTED A
							INNER JOIN [dbo].[TblPrescription] B ON LEFT(A.[Reference_str], 13) = B.prescriptionNumber_Str
							INNER JOIN [dbo].[tblPerson] C ON C.person_ID = B.patient_ID

							SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

							-- ADDING SUPPLIER LOGIC
							SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
														WHERE (dbo.TblAudit.ProductCode_ID = @product_code) 
							-- adding regimen logic
							SELECT @regimen_code = TblRXItem.FrmFormulation_Str FROM [dbo].[TblRXItem] WHERE substring(right(TblRXItem.DspLabel04_Str,13),1,12) = @patient_code
		
							--HOT WIRE
							SELECT HashBytes(''MD5'', @patient_code)
							SELECT @patientcode = SUBSTRING(master.dbo.fn_varbintohexstr(HashBytes(''MD5'', @patient_code)), 3, 32) 
				
							SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)

							--IF(@patient_code is not null AND @regimen_code is not null)					
								INSERT dbo.intf_patient_visit
										( intf_facility_code,timestamp,intf_patient_code,sex,age,visit_date,intf_product_code,batch_number,
											product_quantity,intf_regimen_code,patient_category,sync_status)  
			 
								VALUES  ( @facility_code,@timestamp,@patientcode,@sex,@age,@visit_date,@MDM_Code, @batch_number
											,@quantity,@regimen_code,@patient_category,@sync_status )
						END									
			END TRY
			BEGIN CATCH
			-- Do nothing
			END CATCH
		
------ Capture Update Operation
	ELSE
			BEGIN TRY
			
				SELECT @Reference = inserted.Reference_str, @Type_str =inserted.Type_str from inserted
											 
					IF @Reference NOT LIKE ''%REQ%'' OR @Type_str <> ''I''
						BEGIN				
							SELECT @product_code = I.ProductCode_ID, @Reference_str = I.Reference_str, @visit_date= I.Date_dat, @quantity = I.Quantity_int FROM INSERTED I WHERE I.Type_str=''S''
							SELECT @age=A.[PersonAge_int], @sex=C.personGender_Str, @patient_code=C.personRefNoCurrent_str FROM INSERTED A
							INNER JOIN [dbo].[TblPrescription] B ON LEFT(A.[Reference_str], 13) = B.prescriptionNumber_Str
							INNER JOIN [dbo].[tblPerson] C ON C.person_ID = B.patient_ID
							--SELECT @age= datediff(hour,p.personDOB_Dat,getdate())/8766,@sex = p.personGender_Str,@patient_category = Classification_str, @patient_code = P.personRefNoCurrent_str from tblperson p where p.personRefNoCurrent_str = substring(right(rtrim(@Reference_str),14),1,12)
							SELECT @batch_number = [dbo].[TblAudit].[BatchNumber_str] FROM [dbo].[TblAudit] WHERE ProductCode_ID = @product_code
							SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
							SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
							-- ADDING SUPPLIER LOGIC
							SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
														WHERE (dbo.TblAudit.ProductCode_ID = @product_code) 
							-- adding regimen logic
							SELECT @regimen_code = TblRXItem.FrmFormulation_Str FROM [dbo].[TblRXItem] WHERE substring(right(TblRXItem.DspLabel04_Str,13),1,12) = @patient_code
		
							--HOT WIRE
							SELECT HashBytes(''MD5'', @patient_code)
							SELECT @patientcode = SUBSTRING(master.dbo.fn_varbintohexstr(HashBytes(''MD5'', @patient_code)), 3, 32) 
				
							SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)

							IF(@patient_code is not null AND @regimen_code is not null)					
								INSERT dbo.intf_patient_visit
										( intf_facility_code,timestamp,intf_patient_code,sex,age,visit_date,intf_product_code,batch_number,
											product_quantity,intf_regimen_code,patient_category,sync_status)  
			 
								VALUES  ( @facility_code,@timestamp,@patientcode,@sex,@age,@visit_date,@MDM_Code, @batch_number
											,@quantity,@regimen_code,@patient_category,@sync_status )
						END										
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
END
';

  SET @TriggerStockDispensed = N'CREATE TRIGGER  [dbo].[trig_rx_stock_dispensed]
ON [dbo].[TblAuditDispensing] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;

-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @sex as Varchar(100)
	DECLARE @age as int
	DECLARE @dispense_date as datetime
	DECLARE @product_code as int
	DECLARE @unit_code as nvarchar(100)
	DECLARE @batch_number as Varchar(100)
	DECLARE @quantity as int
	DECLARE @art_start_date as datetime
	DECLARE @regimen_code as Varchar(100)
	DECLARE @patient_category as Varchar(100)
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @operation as Varchar(10)
	DECLARE @Reference_str as Varchar(100)
	DECLARE @Count as int
	DECLARE @patient_code as varchar(100)
	DECLARE @patientcode as varchar(100)
	DECLARE @HashThis varchar(255)
	DECLARE @expiry_date as datetime
	DECLARE @pack_size as int 
	DECLARE @product_qty as int
	DECLARE @ProductCode as varchar(100)
	DECLARE @Supplier as VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)

	SET @timestamp = getdate()
	SET @add_date= @timestamp
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
-- trigger treats insert and update as same, so we can make it clear here 
--Capturing Insert Operation
        BEGIN
		IF @operation = ''Inserted''
        BEGIN TRY 			
				DECLARE @Reference VARCHAR(100)
				DECLARE @Type_str VARCHAR(100)
				DECLARE @data VARCHAR(1000)
				DECLARE @Patient_Max VARCHAR(100)
				SELECT @Reference = inserted.Reference_str, @Type_str =inserted.Type_str from inserted
											 
				--IF @Reference NOT LIKE ''%REQ%'' [PersonAge_int]
					BEGIN
						SELECT @product_code = I.ProductCode_ID, @Reference_str = I.Reference_str, @dispense_date= I.Date_dat, @quantity = I.Quantity_int from  INSERTED I WHERE I.Type_str=''S''
						SELECT @age=A.[PersonAge_int], @sex=C.personGender_Str, @patient_code=C.personRefNoCurrent_str FROM INSERTED A
							INNER JOIN [dbo].[TblPrescription] B ON LEFT(A.[Reference_str], 13) = B.prescriptionNumber_Str
							INNER JOIN [dbo].[tblPerson] C ON C.person_ID = B.patient_ID
						
						--SELECT @age= datediff(hour,p.personDOB_Dat,getdate())/8766,@sex = p.personGender_Str,@patient_category = Classification_str, @patient_code = P.personRefNoCurrent_str from tblperson p where p.personRefNoCurrent_str = substring(right(rtrim(@Reference_str),14),1,12)
						SELECT @batch_number = [dbo].[TblAudit].[BatchNumber_str] from [dbo].[TblAudit] where ProductCode_ID = @product_code
						SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl,@pack_size = dbo.tblProductPackSize.PackSize_str, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
						SELECT @regimen_code = TblRXItem.FrmFormulation_Str from [dbo].[TblRXItem] where substring(right(TblRXItem.DspLabel04_Str,13),1,12) = @patient_code		
						-- ADDING EXPIRY LOGIC
						SELECT @expiry_date = Expiry_dat FROM tblAudit WHERE ProductCode_ID = @product_code
						SET @product_qty = @quantity * @pack_size
						-- ADDING SUPPLIER LOGIC
						SELECT @Supplier = MIN(dbo.TblSupplier.Name_str) FROM dbo.TblAudit INNER JOIN dbo.TblSupplier ON dbo.TblAudit.Supplier_ID = dbo.TblSupplier.Supplier_ID WHERE (dbo.TblAudit.BatchNumber_str = @batch_number)
						-- HASH PATIENT CODE
						SELECT HashBytes(''MD5'', @patient_code)
						SELECT @patientcode = SUBSTRING(master.dbo.fn_varbintohexstr(HASHBYTES(''MD5'', @patient_code)), 3, 32) 
						SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

						SELECT @Patient_Max = [folderNumber_Str] FROM INSERTED A INNER JOIN [dbo].[TblPrescription] B ON LEFT(A.[Reference_str], 13) = B.prescriptionNumber_Str

						IF(@dispense_date IS NOT NULL AND @MDM_Code IS NOT NULL)							
							BEGIN
								INSERT dbo.intf_stock_dispensed
									( intf_facility_code,timestamp,dispense_date,intf_product_code,intf_unit_code,batch_number,
									quantity,patient_code,expiry_date,sync_status)  	 
								VALUES (
									@facility_code,@timestamp,@dispense_date,@MDM_Code, @unit_code, @batch_number,@product_qty,
									@patientcode,@expiry_date,@sync_status )
							END
					END
		END TRY       
		BEGIN CATCH
			-- Do nothing
		END CATCH
---- Capture Update Operation
ELSE
	BEGIN TRY 				
			SELECT @Reference = inserted.Reference_str, @Type_str =inserted.Type_str from inserted
				IF @Reference NOT LIKE ''%REQ%'' 
					BEGIN
						SELECT @product_code = I.ProductCode_ID, @Reference_str = I.Reference_str, @dispense_date= I.Date_dat, @quantity = I.Quantity_int from  INSERTED I WHERE I.Type_str=''S''
						SELECT @age=A.[PersonAge_int], @sex=C.personGender_Str, @patient_code=C.personRefNoCurrent_str FROM INSERTED A
							INNER JOIN [dbo].[TblPrescription] B ON LEFT(A.[Reference_str], 13) = B.prescriptionNumber_Str
							INNER JOIN [dbo].[tblPerson] C ON C.person_ID = B.patient_ID
						
						--SELECT @age= datediff(hour,p.personDOB_Dat,getdate())/8766,@sex = p.personGender_Str,@patient_category = Classification_str, @patient_code = P.personRefNoCurrent_str from tblperson p where p.personRefNoCurrent_str = substring(right(rtrim(@Reference_str),14),1,12)
						SELECT @batch_number = [dbo].[TblAudit].[BatchNumber_str] from [dbo].[TblAudit] where ProductCode_ID = @product_code
						SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl,@pack_size = dbo.tblProductPackSize.PackSize_str, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
						SELECT @regimen_code = TblRXItem.FrmFormulation_Str from [dbo].[TblRXItem] where substring(right(TblRXItem.DspLabel04_Str,13),1,12) = @patient_code		
						-- ADDING EXPIRY LOGIC
						SELECT @expiry_date = Expiry_dat FROM tblAudit WHERE ProductCode_ID = @product_code
						SET @product_qty = @quantity * @pack_size
						-- ADDING SUPPLIER LOGIC
						SELECT @Supplier = MIN(dbo.TblSupplier.Name_str) FROM dbo.TblAudit INNER JOIN dbo.TblSupplier ON dbo.TblAudit.Supplier_ID = dbo.TblSupplier.Supplier_ID WHERE (dbo.TblAudit.BatchNumber_str = @batch_number)
						-- HASH PATIENT CODE
						SELECT HashBytes(''MD5'', @patient_code)
						SELECT @patientcode = SUBSTRING(master.dbo.fn_varbintohexstr(HASHBYTES(''MD5'', @patient_code)), 3, 32) 
						SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

						IF(@dispense_date IS NOT NULL AND @MDM_Code IS NOT NULL)							
							BEGIN
								INSERT dbo.intf_stock_dispensed
									( intf_facility_code,timestamp,dispense_date,intf_product_code,intf_unit_code,batch_number,
									quantity,patient_code,expiry_date,sync_status)  	 
								VALUES (
										@facility_code,@timestamp,@dispense_date,@MDM_Code, @unit_code, @batch_number,@product_qty,
										@patientcode,@expiry_date,@sync_status )
							END
					END
	END TRY 
	BEGIN CATCH
	-- Do nothing
	END CATCH
END';
   
  SET @GoodsReceived = N'CREATE TRIGGER [dbo].[trig_rx_goods_received]
ON [dbo].[TblAudit] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;

-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @receipt_date as datetime
	DECLARE @product_code as int
	DECLARE @unit_code as Varchar(100)
	DECLARE @batch_number as Varchar(100)
	DECLARE @quantity as int
	DECLARE @receipt_id as int
	DECLARE @supplier_code as Varchar(100)
	DECLARE @receipt_number as Varchar(100)
	DECLARE @order_number as VARCHAR(100)
	DECLARE @manufacture_date as date
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @ReceiptNo_str as varchar(100)
	DECLARE @Reference_str as varchar(100)
	DECLARE @product_code_audit as int
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @ProductCode as varchar(50)
	DECLARE @Invoice_ref as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)

	SET @timestamp = getdate()
	SET @manufacture_date =''''
	SET @add_date= @timestamp
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
        BEGIN
-- trigger treats insert and update as same, so we can make it clear here 
     
--Capturing Insert Operation
     IF @operation = ''Inserted''
       BEGIN TRY
        BEGIN
			SELECT @ReceiptNo_str = INSERTED.Reference_str,@product_code=INSERTED.ProductCode_ID,@batch_number= INSERTED.BatchNumber_str,@quantity= INSERTED.Quantity_int,@expiry_date=INSERTED.Expiry_dat from  INSERTED WHERE INSERTED.Type_str=''R''
		  	SELECT @order_number = TblReceipt.OrderNo_str,@Supplier_code = TblReceipt.Supplier_ID, @receipt_id = TblReceipt.ReceiptNo_ID, @ReceiptNo_str= TblReceipt.ReceiptNo_str, @receipt_date = TblReceipt.ReceiptDate_dat, @Invoice_ref=TblReceipt.InvoiceNo_str from TblReceipt where TblReceipt.ReceiptNo_str=@ReceiptNo_str
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier_code)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
			
			IF(@ReceiptNo_str IS NOT NULL AND @MDM_Code IS NOT NULL AND @receipt_date IS NOT NULL AND @order_number IS NOT NULL AND @supplier_code IS NOT NULL)
		 	  BEGIN
				INSERT dbo.intf_goods_received
						(intf_facility_code,timestamp,receipt_date,intf_product_code,intf_unit_code,batch_number,
						  quantity,supplier_code,receipt_number,order_number,expiry_date,sync_status, whs_grn_ref)  			 
				VALUES (@facility_code,@timestamp,@receipt_date,@MDM_Code,@unit_code, @batch_number, @quantity, @S_Code, 
						@ReceiptNo_str, @order_number, @expiry_date,@sync_status,@Invoice_ref)
			  END
		END
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
-- Capture Update Operation
ELSE
     BEGIN TRY
        BEGIN
			SELECT @ReceiptNo_str = INSERTED.Reference_str,@product_code=INSERTED.ProductCode_ID,@batch_number= INSERTED.BatchNumber_str,@quantity= INSERTED.Quantity_int,@expiry_date=INSERTED.Expiry_dat from  INSERTED WHERE INSERTED.Type_str=''R''
		  	SELECT @order_number = TblReceipt.OrderNo_str,@Supplier_code = TblReceipt.Supplier_ID, @receipt_id = TblReceipt.ReceiptNo_ID, @ReceiptNo_str= TblReceipt.ReceiptNo_str, @receipt_date = TblReceipt.ReceiptDate_dat, @Invoice_ref=TblReceipt.InvoiceNo_str from TblReceipt where TblReceipt.ReceiptNo_str=@ReceiptNo_str
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier_code)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

			IF(@ReceiptNo_str IS NOT NULL AND @MDM_Code IS NOT NULL AND @receipt_date IS NOT NULL AND @order_number IS NOT NULL AND @supplier_code IS NOT NULL)
		 	  BEGIN
				INSERT dbo.intf_goods_received
						(intf_facility_code,timestamp,receipt_date,intf_product_code,intf_unit_code,batch_number,
						  quantity,supplier_code,receipt_number,order_number,expiry_date,sync_status, whs_grn_ref)  			 
				VALUES (@facility_code,@timestamp,@receipt_date,@MDM_Code,@unit_code, @batch_number, @quantity , @S_Code, 
						@ReceiptNo_str, @order_number, @expiry_date,@sync_status,@Invoice_ref)
			  END
		END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
END';

 SET @PharmacyStock = N'CREATE TRIGGER  [dbo].[trig_rx_pharmacy_stock]
ON [dbo].[tblDemanderStock] FOR INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution

 SET NOCOUNT ON;
	DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
    DECLARE @operation as Varchar(10)
    DECLARE @Count as int
	DECLARE @unit_code as nvarchar(100)
	DECLARE @product_code as VARCHAR(100)
	DECLARE @batch_number as varchar(100)
	DECLARE @quantity as int
	DECLARE @expiry_date as datetime 
	DECLARE @sync_status as int
	DECLARE @requisition_item_id as int
	DECLARE @Supplier as Varchar(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	
	SET @timestamp = GETDATE()
	SET @sync_status = 0
	SET @batch_number = null

    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
	ELSE
	BEGIN
     
--Capturing Insert Operation
     IF @operation = ''Inserted''
	    BEGIN TRY
			BEGIN
				SELECT   @product_code = INSERTED.ProductCode_ID, @quantity = INSERTED.QtyOnHand_int FROM inserted
				SELECT   @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @product_code = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code 
				--ADDING LOGIC
				SELECT   @batch_number = dbo.TblAudit.BatchNumber_str FROM  dbo.TblProductBatch INNER JOIN dbo.TblAudit ON dbo.TblProductBatch.ProductCode_ID = dbo.TblAudit.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code)
				SELECT   @expiry_date = dbo.TblAudit.Expiry_dat FROM   dbo.TblProductBatch INNER JOIN dbo.TblAudit ON dbo.TblProductBatch.ProductCode_ID = dbo.TblAudit.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code)

				-- ADDING SUPPLIER LOGIC
				SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
								WHERE (dbo.TblAudit.ProductCode_ID = @product_code)
			
				SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
				SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
			
				IF((@product_code IS NOT NULL AND @quantity IS NOT NULL) AND @MDM_Code IS NOT NULL)
					BEGIN
						INSERT INTO dbo.intf_pharmacy_stock
							(intf_facility_code,timestamp,intf_product_code,intf_unit_code,batch_number,quantity,expiry_date, sync_status)
						VALUES 
							(@facility_code, @timestamp, @MDM_Code, @unit_code, @batch_number, @quantity, @expiry_date, @sync_status)
					END
			END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
-- Capture Update Operation
ELSE    
        BEGIN TRY
			BEGIN
				SELECT   @product_code = INSERTED.ProductCode_ID, @quantity = INSERTED.QtyOnHand_int FROM inserted
				SELECT   @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @product_code = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code 
				--ADDING LOGIC
				SELECT   @batch_number = dbo.TblAudit.BatchNumber_str FROM  dbo.TblProductBatch INNER JOIN dbo.TblAudit ON dbo.TblProductBatch.ProductCode_ID = dbo.TblAudit.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code)
				SELECT   @expiry_date = dbo.TblAudit.Expiry_dat FROM   dbo.TblProductBatch INNER JOIN dbo.TblAudit ON dbo.TblProductBatch.ProductCode_ID = dbo.TblAudit.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code)

				-- ADDING SUPPLIER LOGIC
				SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
								WHERE (dbo.TblAudit.ProductCode_ID = @product_code)
			
				SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
				SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
			
				IF((@product_code IS NOT NULL AND @quantity IS NOT NULL) AND @MDM_Code IS NOT NULL)
					BEGIN
						INSERT INTO dbo.intf_pharmacy_stock
							(intf_facility_code,timestamp,intf_product_code,intf_unit_code,batch_number,quantity,expiry_date, sync_status)
						VALUES 
							(@facility_code, @timestamp, @MDM_Code, @unit_code, @batch_number, @quantity, @expiry_date, @sync_status)
					END
			END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
END';

  SET @StockAdjustment = N'CREATE TRIGGER  [dbo].[trig_rx_stock_adjustment]
ON [dbo].[TblProductVariance] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution

 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @manufacture_date as datetime
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @adjustment_type as varchar(100)
	DECLARE @adjustment_date as datetime
	DECLARE @adjustment_reason as varchar(100)
	DECLARE @product_code as int
	DECLARE @unit_code as nvarchar(50)
	DECLARE @quantity as int
	DECLARE @old_qty as int
	DECLARE @new_qty as int
	DECLARE @batch_number as varchar(50)
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @ProductCode as varchar(100)
	DECLARE @Supplier as varchar(100)
	DECLARE @type_str as varchar(50)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	
	SET @timestamp = getdate()
	SET @manufacture_date =''''
	SET @add_date= @timestamp
	SET @sync_status = 0

    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
        BEGIN

     IF @operation = ''Inserted''
       BEGIN TRY
			BEGIN			
				SELECT @adjustment_type = INSERTED.Type_str, @adjustment_date = INSERTED.Date_dat, @type_str = INSERTED.Type_str , @old_qty = INSERTED.OldQty_int, @new_qty = INSERTED.NewQty_int, @batch_number = INSERTED.BatchNumber_str, @expiry_date = INSERTED.ExpiryDate_dat, @product_code = INSERTED.ProductCode_ID  from INSERTED 
				SET    @quantity = -1 *(@old_qty - @new_qty)
				SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID   FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
				-- Adding Supplier logic
				SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID AND dbo.TblAudit.BatchNumber_str = dbo.TblProductBatch.BatchNumber_str
									WHERE (dbo.TblAudit.ProductCode_ID = @product_code) AND (dbo.TblAudit.BatchNumber_str = @batch_number)			
				SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)			
				-- TRANSCODE ADJUSTMENT TYPES
				SET @Adjustment_type = (CASE WHEN (@quantity) < 0 THEN ''NEGATIVE'' ELSE ''POSITIVE'' END)
				SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
								
		 		IF(@Adjustment_type IS NOT NULL AND @MDM_Code IS NOT NULL)
					BEGIN
						INSERT dbo.intf_stock_adjustment
							(intf_facility_code,timestamp,adjustment_type,adjustment_reason,adjustment_date,intf_product_code,
							 batch_number,intf_unit_code,quantity,expiry_date,sync_status)  			 
						Values (NULL,@timestamp,@adjustment_type,@type_str,@adjustment_date,@MDM_Code,
							@batch_number,@unit_code,@quantity, @expiry_date,@sync_status )	
					END
			END
        END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH		
		
-- Capture Update Operation
        ELSE
		BEGIN TRY
			BEGIN			
				SELECT @adjustment_type = INSERTED.Type_str, @adjustment_date = INSERTED.Date_dat, @type_str = INSERTED.Type_str , @old_qty = INSERTED.OldQty_int, @new_qty = INSERTED.NewQty_int, @batch_number = INSERTED.BatchNumber_str, @expiry_date = INSERTED.ExpiryDate_dat, @product_code = INSERTED.ProductCode_ID  from INSERTED 
				SET    @quantity = -1 *(@old_qty - @new_qty)
				SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID   FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
				-- Adding Supplier logic
				SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID AND dbo.TblAudit.BatchNumber_str = dbo.TblProductBatch.BatchNumber_str
									WHERE (dbo.TblAudit.ProductCode_ID = @product_code) AND (dbo.TblAudit.BatchNumber_str = @batch_number)			
				SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)			
				-- TRANSCODE ADJUSTMENT TYPES
				SET @Adjustment_type = (CASE WHEN (@quantity) < 0 THEN ''NEGATIVE'' ELSE ''POSITIVE'' END)
				SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
				
		 		IF(@Adjustment_type IS NOT NULL AND @MDM_Code IS NOT NULL)
					BEGIN
						INSERT dbo.intf_stock_adjustment
							(intf_facility_code,timestamp,adjustment_type,adjustment_reason,adjustment_date,intf_product_code,
							 batch_number,intf_unit_code,quantity,expiry_date,sync_status)  			 
						Values (NULL,@timestamp,@adjustment_type,@type_str,@adjustment_date,@MDM_Code,
							@batch_number,@unit_code,@quantity, @expiry_date,@sync_status )	
					END		
			END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
END';

  SET @StockIssue = N'CREATE  TRIGGER  [dbo].[trig_rx_stock_issue]
ON [TblAudit] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @issue_date as datetime
	DECLARE @product_code as int
	DECLARE @unit_code as Varchar(100)
	DECLARE @batch_number as Varchar(100)
	DECLARE @quantity as int
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @Requisition_number_str as varchar(100)
	DECLARE @issue_number varchar(50)
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @ProductCode as varchar(50)
	DECLARE @Supplier as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @supply VARCHAR(10)
	DECLARE @MDM_Code VARCHAR(20)

	SET @timestamp = getdate()
	SET @add_date= @timestamp
	SET @sync_status = 0

-- Setting operation to ''Inserted''
	SET @operation = ''Inserted'' 
--SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
--SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
ELSE
        BEGIN

-- trigger treats insert and update as same, so we can make it clear here     
--Capturing Insert Operation

     IF @operation = ''Inserted''
     BEGIN TRY
        BEGIN
			SELECT @Requisition_number_str = inserted.Reference_str, @issue_date = inserted.Date_dat, @product_code = inserted.ProductCode_ID, 
			       @batch_number = inserted.BatchNumber_str, @quantity = inserted.Quantity_int, @expiry_date = inserted.Expiry_dat,
				   @supply =Inserted.DemanderSupplier_str 
				   FROM inserted WHERE INSERTED.Type_str=''I''   
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code
			SET    @issue_number = @Requisition_number_str
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
			--Picking supplier details
			SELECT @supplier = dbo.TblReceipt.Supplier_ID FROM dbo.TblReceiptItems INNER JOIN dbo.TblReceipt ON dbo.TblReceiptItems.ReceiptNo_ID = dbo.TblReceipt.ReceiptNo_ID INNER JOIN dbo.TblAudit ON dbo.TblReceiptItems.ProductCode_ID = dbo.TblAudit.ProductCode_ID AND dbo.TblReceiptItems.ProductCode_ID = @product_code
		 	SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

			IF (@Requisition_number_str IS NOT NULL AND @issue_date IS NOT NULL AND @issue_number IS NOT NULL AND @MDM_Code IS NOT NULL)
			  BEGIN
				INSERT dbo.intf_stock_issue
					 (  intf_facility_code,timestamp,issue_number,requisition_number,issue_date ,intf_product_code,batch_number,intf_unit_code,quantity,expiry_date,sync_status)  			 
				VALUES 
					  ( @facility_code,@timestamp,@issue_number,@Requisition_number_str,@issue_date,@MDM_Code,@batch_number, @unit_code, @quantity, @expiry_date,@sync_status)			
			  END
		END
END TRY
		BEGIN CATCH
		END CATCH
-- Capture Update Operation
ELSE
    BEGIN TRY
        BEGIN
			SELECT @Requisition_number_str = inserted.Reference_str, @issue_date = inserted.Date_dat, @product_code = inserted.ProductCode_ID, 
			       @batch_number = inserted.BatchNumber_str, @quantity = inserted.Quantity_int, @expiry_date = inserted.Expiry_dat,
				   @supply =Inserted.DemanderSupplier_str 
				   FROM inserted WHERE INSERTED.Type_str=''I''   
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code
			SET    @issue_number = @Requisition_number_str
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
			--Picking supplier details
			SELECT @supplier = dbo.TblReceipt.Supplier_ID FROM dbo.TblReceiptItems INNER JOIN dbo.TblReceipt ON dbo.TblReceiptItems.ReceiptNo_ID = dbo.TblReceipt.ReceiptNo_ID INNER JOIN dbo.TblAudit ON dbo.TblReceiptItems.ProductCode_ID = dbo.TblAudit.ProductCode_ID AND dbo.TblReceiptItems.ProductCode_ID = @product_code
		 	SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

			IF(@Requisition_number_str IS NOT NULL AND @issue_date IS NOT NULL AND @issue_number IS NOT NULL AND @MDM_Code IS NOT NULL)
			  BEGIN
				INSERT dbo.intf_stock_issue
					 (intf_facility_code,timestamp,issue_number,requisition_number,issue_date ,intf_product_code,batch_number,intf_unit_code,quantity,expiry_date,sync_status)  			 
				VALUES 
					 (@facility_code,@timestamp,@issue_number,@Requisition_number_str,@issue_date,@MDM_Code,@batch_number, @unit_code, @quantity, @expiry_date,@sync_status)			
			  END
		END
	END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
END';

  SET @StockRequisitionDelete = N'CREATE TRIGGER  [dbo].[trig_rx_stock_requisition_delete]
ON [dbo].[TblRequisitionItems] AFTER DELETE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;

-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @operation AS VARCHAR(10)
    DECLARE @Count AS INT
      DECLARE @facility_code AS VARCHAR(100)
      DECLARE @requisition_No_str AS VARCHAR(100)
      DECLARE @requisition_id AS INT
      DECLARE @requisition_date AS DATE
      DECLARE @product_code AS INT
      DECLARE @unit_code AS VARCHAR(100)
      DECLARE @quantity AS INT
      DECLARE @sync_status AS INT
      DECLARE @add_date AS DATE
      DECLARE @timestamp AS DATETIME
      DECLARE @requisition_item_id AS INT
      DECLARE @requisition_number AS VARCHAR(100)
      DECLARE @requisition_str AS VARCHAR(100)
      DECLARE @ProductCode AS VARCHAR(100)
      DECLARE @MDM_Code AS VARCHAR(20)

      DECLARE @Deleted TABLE (requisition_item_id INT)

      SET @timestamp = GETDATE()
      SET @sync_status = 0
      SET @add_date = GETDATE()
      BEGIN TRY
        BEGIN
                  INSERT INTO @Deleted (requisition_item_id)
                  SELECT RequisitionItems_ID FROM DELETED

                  ;WITH CTE AS
                  (
                        SELECT requisition_item_id FROM @Deleted
                  )

                        DELETE FROM dbo.intf_stock_requisition WHERE requisition_item_id IN (SELECT requisition_item_id FROM CTE);
END
END TRY
            BEGIN CATCH
            -- Do nothing
            END CATCH';

  SET @StockRequisitionInsert = N'CREATE TRIGGER  [dbo].[trig_rx_stock_requisition_insert]
ON [dbo].[TblRequisitionItems] FOR INSERT
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
    DECLARE @operation as Varchar(10)
    DECLARE @Count as int
      DECLARE @facility_code as varchar(100)
      DECLARE @requisition_No_str as varchar(100)
      DECLARE @requisition_id as int
      DECLARE @requisition_date as date
      DECLARE @product_code as VARCHAR(100)
      DECLARE @unit_code as varchar(100)
      DECLARE @quantity as int
      DECLARE @sync_status as int
      DECLARE @add_date as Date
      DECLARE @timestamp as Datetime
      DECLARE @requisition_item_id as int
      DECLARE @ProductCode as varchar(100)
      DECLARE @Supplier as Varchar(100)
      DECLARE @batch_number as VARCHAR(100)
      DECLARE @Supplier_ID VARCHAR(50)
      DECLARE @MDM_Code AS VARCHAR(20)
      DECLARE @S_Code VARCHAR(100)

      DECLARE @inserted TABLE (intf_facility_code VARCHAR(100),timestamp DATETIME,requisition_number VARCHAR(100), requisition_date DATE,intf_product_code VARCHAR(100),intf_unit_code VARCHAR(100), quantity INT,sync_status INT,requisition_item_id INT)

      SET @timestamp = GETDATE()
      SET @sync_status = 0
      SET @add_date = GETDATE()
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
   
      --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
      ELSE
      BEGIN
     
--Capturing Insert Operation
     IF @operation = ''Inserted''
          BEGIN TRY
        BEGIN

                  INSERT INTO @inserted (requisition_number, requisition_date, intf_product_code,intf_unit_code, quantity,requisition_item_id,sync_status)
                  SELECT B.Requisition_str, B.Requisition_dat,i.ProductCode_ID, C.PackSizeValue_dbl, i.QtyOrdered_int, i.requisitionitems_id, @sync_status
                  FROM INSERTED i
                        INNER JOIN TblRequisition B ON I.Requisition_ID = B.Requisition_ID
                        INNER JOIN tblProductPackSize C ON i.ProductCode_ID = C.ProductCode_ID

                  ;WITH CTE AS
                  (
                        SELECT * FROM @inserted
                  )
                  merge [dbo].[intf_stock_requisition] AS TARGET USING CTE AS SOURCE
                  ON
                        --TARGET.[intf_facility_code] = SOURCE.[intf_facility_code] AND
                        --TARGET.[timestamp] = SOURCE.[timestamp] AND
                        TARGET.[requisition_number] = SOURCE.[requisition_number] AND
                        TARGET.[requisition_date] = SOURCE.[requisition_date] AND
                        TARGET.[intf_product_code] = SOURCE.[intf_product_code] AND
                        TARGET.[intf_unit_code] = SOURCE.[intf_unit_code] AND
                        TARGET.[quantity] = SOURCE.[quantity]
                  WHEN NOT MATCHED THEN
                        INSERT
                              ( timestamp,requisition_number, requisition_date,intf_product_code,intf_unit_code, quantity,sync_status,requisition_item_id)
                        VALUES
                              (
                               getdate(),
                               SOURCE.requisition_number,
                               SOURCE.requisition_date,
                               SOURCE.intf_product_code,
                               SOURCE.intf_unit_code,
                               SOURCE.quantity,
                               SOURCE.sync_status,
                               SOURCE.requisition_item_id);

        END
            END TRY
            BEGIN CATCH
                  -- Do nothing
            END CATCH
            END';

  SET @StockRequisitionUpdate = N'CREATE TRIGGER  [dbo].[trig_rx_stock_requisition_update]
ON [dbo].[TblRequisitionItems] AFTER UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action

    DECLARE @operation as Varchar(10)
    DECLARE @Count as int
	DECLARE @facility_code as varchar(100)
	DECLARE @requisition_No_str as varchar(100)
	DECLARE @requisition_id as int
	DECLARE @requisition_date as date
	DECLARE @product_code as int
	DECLARE @unit_code as varchar(100)
	DECLARE @quantity as int
	DECLARE @sync_status as int
	DECLARE @add_date as Date
	DECLARE @timestamp as Datetime
	DECLARE @requisition_item_id as int
	declare @requisition_number as varchar(100)
	DECLARE @requisition_str as varchar(100)
	DECLARE @Supplier as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)

	SET @timestamp = GETDATE()
	SET @sync_status = 0
	SET @add_date = GETDATE()
	BEGIN TRY
        BEGIN			
			SELECT   @product_code = INSERTED.ProductCode_ID, @quantity = INSERTED.QtyOrdered_int, @requisition_id = INSERTED.Requisition_ID,@requisition_item_id = INSERTED.requisitionitems_id FROM inserted
			SET      @requisition_No_str = (SELECT Requisition_str FROM TblRequisition WHERE Requisition_ID = @requisition_id)
			-- Pick requisition_item where requisition number = variable
			SELECT   @requisition_item_id = (SELECT requisitionitems_id FROM INSERTED)			
			SET      @requisition_date = (SELECT Requisition_dat FROM TblRequisition WHERE Requisition_ID = @requisition_id)
			SELECT   @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl  FROM  tblProductPackSize WHERE  tblProductPackSize.ProductCode_ID = @product_code    			
			--SELECT   @requisition_item_id = (select requisitionitems_id from INSERTED WHERE Requisition_str = @requisition_str)			
			-- ADDING SUPPLIER LOGIC
			SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID WHERE (dbo.TblAudit.ProductCode_ID = @product_code)
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

            UPDATE dbo.intf_stock_requisition
				SET 
					intf_facility_code = @facility_code,
					timestamp = @timestamp,
					requisition_number = @requisition_No_str, 
					requisition_date = @requisition_date,
					intf_product_code = @MDM_Code,
					intf_unit_code = @unit_code, 
					quantity = @quantity,
					sync_status = @sync_status,
					requisition_item_id = @requisition_item_id		          
			    WHERE requisition_item_id = @requisition_item_id;
		END
	END TRY
	BEGIN CATCH
		-- Do nothing
	END CATCH';

  SET @StoreReturn = N'CREATE TRIGGER  [dbo].[trig_rx_store_return]
ON [dbo].[TblAudit] FOR INSERT, UPDATE --, NOT FOR REPLICATION
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @order_date as datetime
	DECLARE @edd_date as date
	DECLARE @product_code as int
	DECLARE @unit_code as Varchar(100)
	DECLARE @quantity as int
	DECLARE @receipt_id as int
	DECLARE @supplier_code as Varchar(100)
	DECLARE @receipt_number as Varchar(100)
	DECLARE @order_number as int
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @OrderNo_str as varchar(100)
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @ProductCode as varchar(50)
	DECLARE @Order_ref as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @Return_number VARCHAR(50)
	DECLARE @Return_date DATE
	DECLARE @MDM_Code VARCHAR(20)

	-- TRACK RETURN PARENT RECORD
	DECLARE @Track_Datim DATETIME
	SET @Track_Datim = (SELECT DATEADD(MINUTE, DATEDIFF(MINUTE, 0, Posted_dat), 0) AS timestamp FROM dbo.TblReturns WHERE DATEADD(MINUTE, DATEDIFF(MINUTE, 0, Posted_dat), 0) = DATEADD(MINUTE, DATEDIFF(MINUTE, 0, GETDATE()), 0))	
	SET @timestamp = getdate()
	SET @add_date = getdate()
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
BEGIN
-- Trigger treats insert and update as same, so we can make it clear here 
-- Capturing Insert Operation
     IF @operation = ''Inserted''   
	 BEGIN TRY
		  BEGIN
		    -- ========================= EMBED STORE STOCK RETURN =======================================
						DECLARE @Return_tracker1 CURSOR
						SET @Return_tracker1 = CURSOR FOR
							SELECT ReturnsNo_str,Returns_dat, Posted_dat FROM dbo.TblReturns WHERE DATEADD(MINUTE, DATEDIFF(MINUTE, 0, Posted_dat), 0) = DATEADD(MINUTE, DATEDIFF(MINUTE, 0, GETDATE()), 0) ORDER BY Posted_dat ASC
						OPEN  @Return_tracker1
						FETCH NEXT 
						FROM  @Return_tracker1 into @Return_number, @Return_date, @timestamp
						WHILE  @@fetch_status = 0
						BEGIN		
							IF (@timestamp IS NOT NULL AND @Return_date IS NOT NULL AND @Return_number IS NOT NULL)
								BEGIN
									UPDATE dbo.intf_stock_return
									SET 
										timestamp = @timestamp
										,return_number = @Return_number
										,return_date = @Return_date
									WHERE return_number IS NULL AND return_date IS NULL AND timestamp IS NULL AND DATEADD(MINUTE, DATEDIFF(MINUTE, 0, GETDATE()), 0) = @Track_Datim
								END 
							FETCH  NEXT 
							FROM  @Return_tracker1 into @Return_number, @Return_date, @timestamp
						END
						CLOSE @Return_tracker1
						DEALLOCATE @Return_tracker1
					-- ========================= EMBED STORE STOCK RETURN =======================================
			END
	END TRY
	BEGIN CATCH
	-- Do nothing
	END CATCH
END';

  SET @StoreReturnItems = N'CREATE TRIGGER  [dbo].[trig_rx_store_return_items]
ON [dbo].[TblReturnsItems] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @order_date as datetime
	DECLARE @edd_date as date
	DECLARE @product_code as int
	DECLARE @unit_code as Varchar(100)
	DECLARE @quantity as int
	DECLARE @receipt_id as int
	DECLARE @supplier_code as Varchar(100)
	DECLARE @receipt_number as Varchar(100)
	DECLARE @order_number as int
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @OrderNo_str as varchar(100)
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @ProductCode as varchar(50)
	DECLARE @Order_ref as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @Return_number VARCHAR(50)
	DECLARE @Return_date DATE
	DECLARE @Batch_number VARCHAR(50)
	DECLARE @MDM_Code VARCHAR(20)

	-- TRACK RETURN PARENT RECORD
	DECLARE @Track_Datim DATETIME
	SET @Track_Datim = (SELECT DATEADD(MINUTE, DATEDIFF(MINUTE, 0, Posted_dat), 0) AS timestamp FROM dbo.TblReturns WHERE DATEADD(MINUTE, DATEDIFF(MINUTE, 0, Posted_dat), 0) = DATEADD(MINUTE, DATEDIFF(MINUTE, 0, GETDATE()), 0))
	
	SET @add_date = getdate()
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
              --SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
BEGIN
-- Trigger treats insert and update as same, so we can make it clear here 
-- Capturing Insert Operation
     IF @operation = ''Inserted''
     
	 BEGIN TRY
		  BEGIN
		    DECLARE @Return_tracker CURSOR
			SET @Return_tracker = CURSOR FOR
				SELECT Inserted.ProductCode_ID,Inserted.BatchNumber_str, Inserted.QtyReturned_int,Inserted.Expiry_dat FROM Inserted
			OPEN  @Return_tracker
			FETCH NEXT 
			FROM  @Return_tracker into @product_code,@Batch_number, @quantity, @expiry_date
			WHILE  @@fetch_status = 0
			BEGIN		
				
				SELECT   @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code
				SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code
						
				IF (@Batch_number IS NOT NULL AND @expiry_date IS NOT NULL AND @quantity >0  AND @MDM_Code IS NOT NULL)
					BEGIN
						INSERT INTO dbo.intf_stock_return
						        (intf_facility_code,intf_product_code,batch_number,intf_unit_code ,quantity,expiry_date)
						VALUES  ( 
						          @facility_code , -- facility_code - varchar(255)
						          @MDM_Code , -- intf_product_code - varchar(255)
						          @Batch_number , -- batch_number - varchar(255)
						          @unit_code , -- intf_unit_code - varchar(255)
						          (-1*@quantity) , -- quantity - real
						          @expiry_date  -- expiry-date - datetime
						        )
					END
			FETCH  NEXT 
			FROM  @Return_tracker into @product_code, @Batch_number, @quantity, @expiry_date
			END 
			CLOSE @Return_tracker
			DEALLOCATE @Return_tracker
		  END
	END TRY
	BEGIN CATCH
	--Do nothing
	END CATCH
END';

  SET @DemanderReturn = N'CREATE TRIGGER  [dbo].[trig_rx_demander_return]
ON [dbo].[TblAudit] FOR INSERT, UPDATE --, NOT FOR REPLICATION
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @operation as Varchar(10)
    DECLARE @Count as int
	DECLARE @facility_code as varchar(100)
	DECLARE @timestamp DATETIME
	DECLARE @unit_code as int
	DECLARE @ProductCode as varchar(100)
	DECLARE @BatchNumber_str as varchar(100)
	DECLARE @Expiry_dat as Datetime
	DECLARE @Quantity_int as int
	DECLARE @SortDate_dat as Datetime
	DECLARE @manufacture_date as date
	DECLARE @Supplier as VARCHAR(100) 
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	DECLARE @Type_str VARCHAR(10)
	DECLARE @Reference_str VARCHAR(50)

	SET @timestamp = getdate()
	SELECT  @ProductCode=INSERTED.ProductCode_ID,@Reference_str =Inserted.Reference_str, @Type_str=inserted.Type_str, @BatchNumber_str=INSERTED.BatchNumber_str, @Expiry_dat=INSERTED.Expiry_dat, @Quantity_int=INSERTED.Quantity_int, @SortDate_dat=INSERTED.SortDate_dat FROM INSERTED
	SELECT  @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @ProductCode
	SELECT  @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @ProductCode

    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
    SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
     IF @operation = ''Inserted''
        BEGIN TRY
			BEGIN
					SELECT @Supplier = MIN(dbo.TblSupplier.Supplier_ID) FROM dbo.TblAudit INNER JOIN dbo.TblSupplier ON dbo.TblAudit.Supplier_ID = dbo.TblSupplier.Supplier_ID
								WHERE (dbo.TblAudit.BatchNumber_str = @BatchNumber_str)
					SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @Supplier)
				
				IF(@Reference_str LIKE ''%RFD%'' AND @MDM_Code IS NOT NULL)
					INSERT INTO [dbo].[intf_stock_return] 
					 (
						intf_facility_code, timestamp, return_number, return_date, intf_product_code, batch_number,intf_unit_code, quantity, expiry_date, sync_status)
					VALUES 
						(@facility_code, @timestamp, @Reference_str, GETDATE(), @MDM_Code, @BatchNumber_str,@unit_code, @Quantity_int, @Expiry_dat, 0)
			END
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
-- Capture Update Operation
ELSE
	 BEGIN TRY
			BEGIN
					SELECT @Supplier = MIN(dbo.TblSupplier.Supplier_ID) FROM dbo.TblAudit INNER JOIN dbo.TblSupplier ON dbo.TblAudit.Supplier_ID = dbo.TblSupplier.Supplier_ID
								WHERE (dbo.TblAudit.BatchNumber_str = @BatchNumber_str)
					SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @Supplier)
				
				IF(@Reference_str LIKE ''%RFD%'' AND @MDM_Code IS NOT NULL)
					INSERT INTO [dbo].[intf_stock_return] 
					    (intf_facility_code, timestamp, return_number, return_date, intf_product_code, batch_number,intf_unit_code, quantity, expiry_date, sync_status)
					VALUES 
						(@facility_code, @timestamp, @Reference_str, GETDATE(), @MDM_Code, @BatchNumber_str,@unit_code, @Quantity_int, @Expiry_dat, 0)
			END
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH';

  SET @StoreStock = N'CREATE TRIGGER  [dbo].[trig_rx_store_stock]
ON [dbo].[TblProductBatch] FOR INSERT,UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
	DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime
	DECLARE @manufacture_date as datetime
    DECLARE @operation as Varchar(10)
    DECLARE @Count as int
	DECLARE @unit_code as nvarchar(100)
	DECLARE @product_code as VARCHAR(100)
	DECLARE @batch_number as varchar(100)
	DECLARE @quantity as int
	DECLARE @expiry_date as datetime 
	DECLARE @add_date as Datetime
	DECLARE @sync_status as int
	DECLARE @requisition_item_id as int
	DECLARE @Supplier as Varchar(100)
	DECLARE @Transfer_Status as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	
	SET @timestamp = GETDATE()
	SET @sync_status = 0
	SET @add_date = GETDATE()
	SET @manufacture_date = '' ''
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
    IF @Count > 0
        BEGIN
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
	ELSE
BEGIN     
--Capturing Insert Operation
     IF @operation = ''Inserted''
	 BEGIN TRY
        BEGIN
            SELECT @product_code = INSERTED.ProductCode_ID, @quantity = INSERTED.QtyOnHand_int, @batch_number = INSERTED.BatchNumber_str, @expiry_date = INSERTED.Expiry_dat, @Supplier = INSERTED.Supplier_ID FROM inserted
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @product_code = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code 
			SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
							WHERE (dbo.TblAudit.ProductCode_ID = @product_code)
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
			--VALIDATE Transfer-in
			SELECT @Transfer_Status = dbo.TblAudit.ProductCode_ID FROM dbo.TblAudit LEFT OUTER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code) AND (dbo.TblAudit.VoucherNo_str = ''Variance Order (T)'')
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

			IF NOT EXISTS
				(SELECT * FROM dbo.intf_store_stock 
					WHERE ISNULL(intf_facility_code, '''')=ISNULL(@facility_code, '''') AND intf_product_code=@MDM_Code AND
					intf_unit_code = @unit_code AND batch_number = @batch_number and quantity= @quantity AND expiry_date=@expiry_date) AND @MDM_Code IS NOT NULL
				BEGIN
					INSERT INTO dbo.intf_store_stock
						(intf_facility_code,timestamp,intf_product_code,intf_unit_code,batch_number,quantity,expiry_date,sync_status)
					VALUES 
						(@facility_code, @timestamp, @MDM_Code, @unit_code, @batch_number, @quantity, @expiry_date,@sync_status)
				END										
         END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
	 ELSE
	 BEGIN TRY
        BEGIN
            SELECT   @product_code = INSERTED.ProductCode_ID, @quantity = INSERTED.QtyOnHand_int, @batch_number = INSERTED.BatchNumber_str, @expiry_date = INSERTED.Expiry_dat, @Supplier = INSERTED.Supplier_ID FROM inserted
			SELECT   @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @product_code = dbo.tblProductPackSize.ProductCode_ID FROM tblProductPackSize WHERE tblProductPackSize.ProductCode_ID = @product_code 
			SELECT @Supplier =  dbo.TblReceipt.Supplier_ID FROM dbo.TblReceipt INNER JOIN dbo.TblAudit ON dbo.TblReceipt.Supplier_ID = dbo.TblAudit.Supplier_ID INNER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID
							WHERE (dbo.TblAudit.ProductCode_ID = @product_code)
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @product_code

			--VALIDATE Transfer-in
			SELECT @Transfer_Status = dbo.TblAudit.ProductCode_ID FROM dbo.TblAudit LEFT OUTER JOIN dbo.TblProductBatch ON dbo.TblAudit.ProductCode_ID = dbo.TblProductBatch.ProductCode_ID WHERE (dbo.TblProductBatch.ProductCode_ID = @product_code) AND (dbo.TblAudit.VoucherNo_str = ''Variance Order (T)'')
			
			IF NOT EXISTS
				(SELECT * FROM dbo.intf_store_stock 
					WHERE ISNULL(intf_facility_code, '''')=ISNULL(@facility_code, '''') AND intf_product_code=@MDM_Code AND
					intf_unit_code = @unit_code AND batch_number = @batch_number and quantity= @quantity AND expiry_date=@expiry_date) AND @MDM_Code IS NOT NULL
				BEGIN
					INSERT INTO dbo.intf_store_stock
						(intf_facility_code,timestamp,intf_product_code,intf_unit_code,batch_number,quantity,expiry_date,sync_status)
					VALUES 
						(@facility_code, @timestamp, @MDM_Code, @unit_code, @batch_number, @quantity, @expiry_date,@sync_status)
				END										
        END
		END TRY
		BEGIN CATCH
			-- Do nothing
		END CATCH
END';

  SET @FacilityOrder = N'CREATE TRIGGER  [dbo].[trig_rx_facility_order]
ON [dbo].[TblAudit] AFTER INSERT, UPDATE
AS
-- SET NOCOUNT ON added to prevent extra result sets from query execution
 SET NOCOUNT ON;
-- Determine if this is an INSERT,UPDATE, or DELETE Action
    DECLARE @facility_code as Varchar(100)
	DECLARE @timestamp as datetime = GETDATE()
	DECLARE @order_date as datetime
	DECLARE @edd_date as date
	DECLARE @product_code as int
	DECLARE @unit_code as Varchar(100)
	DECLARE @quantity as int
	DECLARE @receipt_id as int
	DECLARE @supplier_code as Varchar(100)
	DECLARE @receipt_number as Varchar(100)
	DECLARE @order_number as int
	DECLARE @expiry_date as datetime
	DECLARE @add_date as datetime
	DECLARE @sync_status as int
	DECLARE @OrderNo_str as varchar(100)
	DECLARE @operation as Varchar(10)
	DECLARE @Count as int
	DECLARE @ProductCode as varchar(50)
	DECLARE @Order_ref as VARCHAR(100)
	DECLARE @Supplier_ID VARCHAR(50)
	DECLARE @S_Code VARCHAR(100)
	DECLARE @MDM_Code VARCHAR(20)
	
	SET @sync_status = 0
    SET @operation = ''Inserted'' -- Setting operation to ''Inserted''
    
	--SELECT @Count = COUNT(*) FROM DELETED
    IF @Count > 0
        BEGIN
              --SET @operation = ''Deleted'' -- Set Operation to ''Deleted''
              SELECT @Count = COUNT(*) FROM INSERTED
              IF @Count > 0
              SET @operation = ''Updated'' -- Set Operation to ''Updated''
        END
		ELSE
    BEGIN
-- Capturing Insert Operation
     IF @operation = ''Inserted''
     BEGIN TRY
        BEGIN
			SELECT @OrderNo_str = INSERTED.Reference_str,@product_code=INSERTED.ProductCode_ID,@quantity= INSERTED.Quantity_int,@expiry_date=INSERTED.Expiry_dat, @Order_ref=INSERTED.VoucherNo_str from  INSERTED WHERE INSERTED.Type_str=''O''
		  	SELECT @order_number = TblOrder.OrderNo_ID,@Supplier_code = TblOrder.Supplier_ID, @edd_date= TblOrder.ExpDelivery_dat, @order_date = TblOrder.Ordered_dat from TblOrder where TblOrder.OrderNo_str=@OrderNo_str	    					
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
			SELECT @edd_date = dbo.TblOrder.ExpDelivery_dat FROM  dbo.TblOrder INNER JOIN dbo.TblOrderItems ON dbo.TblOrder.OrderNo_ID = dbo.TblOrderItems.OrderNo_ID INNER JOIN dbo.tblProductPackSize ON dbo.TblOrderItems.ProductCode_ID = dbo.tblProductPackSize.ProductCode_ID WHERE (dbo.tblProductPackSize.ProductCode_ID = @product_code)
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier_code)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @ProductCode
			
			IF(@OrderNo_str IS NOT NULL AND @MDM_Code IS NOT NULL)
		 	  BEGIN
				INSERT dbo.intf_facility_order
					(intf_facility_code, timestamp, order_date, intf_product_code, intf_unit_code, quantity, supplier_code, order_number, sync_status, whs_order_ref)			 
				VALUES 
					(@facility_code,@timestamp,@order_date,@MDM_Code, @unit_code,@quantity,@S_Code,@OrderNo_str,@sync_status, @Order_ref)
			  END
		END
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
		ELSE
-- Capture Update Operation
       BEGIN TRY 
		BEGIN
			SELECT @OrderNo_str = INSERTED.Reference_str,@product_code=INSERTED.ProductCode_ID,@quantity= INSERTED.Quantity_int,@expiry_date=INSERTED.Expiry_dat, @Order_ref=INSERTED.VoucherNo_str from  INSERTED WHERE INSERTED.Type_str=''O''
		  	SELECT @order_number = TblOrder.OrderNo_ID,@Supplier_code = TblOrder.Supplier_ID, @edd_date= TblOrder.ExpDelivery_dat, @order_date = TblOrder.Order_dat from TblOrder where TblOrder.OrderNo_str=@OrderNo_str	    					
			SELECT @unit_code = dbo.tblProductPackSize.PackSizeValue_dbl, @ProductCode = dbo.tblProductPackSize.ProductCode_ID  FROM  tblProductPackSize where  tblProductPackSize.ProductCode_ID = @product_code 
			SELECT @edd_date = dbo.TblOrder.ExpDelivery_dat FROM  dbo.TblOrder INNER JOIN dbo.TblOrderItems ON dbo.TblOrder.OrderNo_ID = dbo.TblOrderItems.OrderNo_ID INNER JOIN dbo.tblProductPackSize ON dbo.TblOrderItems.ProductCode_ID = dbo.tblProductPackSize.ProductCode_ID WHERE (dbo.tblProductPackSize.ProductCode_ID = @product_code)
			SET @S_Code = (SELECT Name_str FROM [dbo].[TblSupplier] WHERE Supplier_ID = @supplier_code)
			SELECT @MDM_Code = ProductReportCode FROM tblProductPackSize A INNER JOIN INSERTED I ON A.ProductCode_ID = @ProductCode

			IF(@OrderNo_str IS NOT NULL AND @MDM_Code IS NOT NULL)
		 	  BEGIN
				INSERT dbo.intf_facility_order
					(intf_facility_code, timestamp, order_date, intf_product_code, intf_unit_code, quantity, supplier_code, order_number, sync_status, whs_order_ref)			 
				VALUES
					(@facility_code,@timestamp,@order_date,@MDM_Code, @unit_code,@quantity,@S_Code,@OrderNo_str,@sync_status, @Order_ref )
			  END
		END
		END TRY
		BEGIN CATCH
		-- Do nothing
		END CATCH
END';


-- =====================================================================================================================================
--		PATIENT VISIT	PATIENT VISIT	PATIENT VISIT	PATIENT VISIT	PATIENT VISIT	PATIENT VISIT	PATIENT VISIT	PATIENT VISIT		
-- =====================================================================================================================================
  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_patient_visit]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_patient_visit]
	END
	EXEC(@TriggerPatientVisit);
-- =====================================================================================================================================
--		STOCK DISPENSED		STOCK DISPENSED		STOCK DISPENSED		STOCK DISPENSED		STOCK DISPENSED		STOCK DISPENSED	
-- =====================================================================================================================================
	
  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_dispensed]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_dispensed]
	END
	EXEC(@TriggerStockDispensed);

-- ============================================================================================================================================================
--		GOODS RECEIVED		GOODS RECEIVED			GOODS RECEIVED		GOODS RECEIVED			GOODS RECEIVED		GOODS RECEIVED		GOODS RECEIVED		
-- ============================================================================================================================================================

  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_goods_received]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_goods_received]
	END
	EXEC(@GoodsReceived);

-- ============================================================================================================================================================
--		PHARMACY STOCK				PHARMACY STOCK				PHARMACY STOCK				PHARMACY STOCK				PHARMACY STOCK				
-- ============================================================================================================================================================

  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_pharmacy_stock]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_pharmacy_stock]
	END
	EXEC(@PharmacyStock);

-- ============================================================================================================================================================
--		STOCK ADJUSTMENT				STOCK ADJUSTMENT				STOCK ADJUSTMENT				STOCK ADJUSTMENT				STOCK ADJUSTMENT				
-- ============================================================================================================================================================

  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_adjustment]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_adjustment]
	END
	EXEC(@StockAdjustment);

-- ============================================================================================================================================================
--		STOCK ISSUE				STOCK ISSUE				STOCK ISSUE				STOCK ISSUE				STOCK ISSUE					STOCK ISSUE			
-- ============================================================================================================================================================

  IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_issue]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_issue]
	END
	EXEC(@StockIssue);

-- ============================================================================================================================================================
--		STOCK REQUISITION DELETE	STOCK REQUISITION DELETE	STOCK REQUISITION DELETE	STOCK REQUISITION DELETE		STOCK REQUISITION DELETE						
-- ============================================================================================================================================================

	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_requisition_delete]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_requisition_delete]
	END
	EXEC(@StockRequisitionDelete);

-- ============================================================================================================================================================
--		STOCK REQUISITION INSERT	STOCK REQUISITION INSERT	STOCK REQUISITION INSERT	STOCK REQUISITION INSERT		STOCK REQUISITION INSERT						
-- ============================================================================================================================================================

	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_requisition_insert]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_requisition_insert]
	END
	EXEC(@StockRequisitionInsert);

-- ============================================================================================================================================================
--		STOCK REQUISITION UPDATE	STOCK REQUISITION UPDATE	STOCK REQUISITION UPDATE	STOCK REQUISITION UPDATE		STOCK REQUISITION UPDATE						
-- ============================================================================================================================================================

	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_stock_requisition_update]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_stock_requisition_update]
	END
	EXEC(@StockRequisitionUpdate);

-- ============================================================================================================================================================
--				STORE RETURN				STORE RETURN				STORE RETURN				STORE RETURN					STORE RETURN						
-- ============================================================================================================================================================
		IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_store_return]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_store_return]
	END
	EXEC(@StoreReturn);

-- ============================================================================================================================================================
--			STORE RETURN ITEMS			STORE RETURN ITEMS			STORE RETURN ITEMS			STORE RETURN ITEMS				STORE RETURN ITEMS						
-- ============================================================================================================================================================

		IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_store_return_items]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_store_return_items]
	END
	EXEC(@StoreReturnItems);

-- ============================================================================================================================================================
--				DEMANDER RETURN				DEMANDER RETURN				DEMANDER RETURN				DEMANDER RETURN				DEMANDER RETURN						
-- ============================================================================================================================================================

	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_demander_return]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_demander_return]
	END
	EXEC(@DemanderReturn);

-- ============================================================================================================================================================
--					STORE STOCK					STORE STOCK					STORE STOCK					STORE STOCK						STORE STOCK						
-- ============================================================================================================================================================

	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_store_stock]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_store_stock]
	END
	EXEC(@StoreStock);

-- ============================================================================================================================================================
--				FACILITY ORDER				FACILITY ORDER				FACILITY ORDER				FACILITY ORDER					FACILITY ORDER					
-- ============================================================================================================================================================
	IF EXISTS (SELECT * FROM sys.triggers WHERE object_id = OBJECT_ID(N'[dbo].[trig_rx_facility_order]'))
	BEGIN
		DROP TRIGGER [dbo].[trig_rx_facility_order]
	END
	EXEC(@FacilityOrder);
	

  RETURN 0;
END";

        /// <summary>
        /// Defines CreateInterfaceTables, which holds each CREATE TABLE and default-adding ALTER as
        /// text and runs them with EXEC. A table is created only when sys.objects has no user table
        /// of that name, and its sync_status default is added right after creation. When the table
        /// already exists, the procedure prints '&lt;name&gt; Exists' and adds no default.
        /// intf_conn_status and intf_store_stock carry their default inline. Here
        /// intf_stock_requisition also has available_qty, which the table script lacks, so its
        /// columns depend on which script creates it first. The procedure returns 0.
        /// </summary>
        private static string InterfaceTableProcedure = @"CREATE PROCEDURE CreateInterfaceTables
AS
BEGIN
  SET NOCOUNT ON;

  DECLARE @intfconnstatus NVARCHAR(max);
  DECLARE @intffacilityorder NVARCHAR(max);
  DECLARE @intfgoodsreceived NVARCHAR(max);
  DECLARE @intfpatientvisit NVARCHAR(max);
  DECLARE @intfpharmacystock NVARCHAR(max);
  DECLARE @intfstockadjustment NVARCHAR(max);
  DECLARE @intfstockdispensed NVARCHAR(max);
  DECLARE @intfstockdisposed NVARCHAR(max);
  DECLARE @intfstockissue NVARCHAR(max);
  DECLARE @intfstockrequisition NVARCHAR(max);
  DECLARE @intfstockreturn NVARCHAR(max);
  DECLARE @intfstorestock NVARCHAR(max);
  DECLARE @altervar0 NVARCHAR(max);
  DECLARE @altervar1 NVARCHAR(max);
  DECLARE @altervar2 NVARCHAR(max);
  DECLARE @altervar3 NVARCHAR(max);
  DECLARE @altervar4 NVARCHAR(max);
  DECLARE @altervar5 NVARCHAR(max);
  DECLARE @altervar6 NVARCHAR(max);
  DECLARE @altervar7 NVARCHAR(max);
  DECLARE @altervar8 NVARCHAR(max);
  DECLARE @altervar9 NVARCHAR(max);

 SET @intfconnstatus = N'CREATE TABLE [dbo].[intf_conn_status](
	[intf_conn_id] [bigint] IDENTITY(1,1) NOT NULL,
	[timestamp] [datetime] NULL,
	[status_date] [date] NULL,
	[status] [int] NULL,
	[add_date] [datetime] NULL,
	[sync_status] [int] NULL DEFAULT ((0)),
PRIMARY KEY CLUSTERED 
(
	[intf_conn_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

 SET @intffacilityorder = N'CREATE TABLE [dbo].[intf_facility_order](
	[intf_order_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[order_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[supplier_code] [varchar](100) NULL,
	[order_number] [varchar](100) NULL,
	[whs_order_ref] [nvarchar](100) NULL,
	[sync_status] [int] NULL,
PRIMARY KEY CLUSTERED 
(
	[intf_order_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

 SET @intfgoodsreceived =N'CREATE TABLE [dbo].[intf_goods_received](
	[intf_grn_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[receipt_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[supplier_code] [varchar](100) NULL,
	[receipt_number] [varchar](100) NULL,
	[order_number] [varchar](100) NULL,
	[expiry_date] [date] NULL,
	[whs_grn_ref] [nvarchar](100) NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_goo__7E6C05E946BA157D] PRIMARY KEY CLUSTERED 
(
	[intf_grn_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @intfpatientvisit=N'CREATE TABLE [dbo].[intf_patient_visit](
	[intf_visit_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_patient_code] [varchar](100) NULL,
	[sex] [varchar](100) NULL,
	[age] [real] NULL,
	[visit_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[product_quantity] [real] NULL,
	[intf_regimen_code] [varchar](100) NULL,
	[patient_category] [varchar](100) NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_pat__62B23F8D80E47397] PRIMARY KEY CLUSTERED 
(
	[intf_visit_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
';

SET @intfpharmacystock = N'CREATE TABLE [dbo].[intf_pharmacy_stock](
	[intf_pharm_stock_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_pha__91A41BBC5F3D3A59] PRIMARY KEY CLUSTERED 
(
	[intf_pharm_stock_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @intfstockadjustment = N'CREATE TABLE [dbo].[intf_stock_adjustment](
	[intf_adj_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[adjustment_type] [varchar](100) NULL,
	[adjustment_reason] [varchar](100) NULL,
	[adjustment_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__1FF165053A08D5BC] PRIMARY KEY CLUSTERED 
(
	[intf_adj_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @intfstockdispensed = N'CREATE TABLE [dbo].[intf_stock_dispensed](
	[intf_disp_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[dispense_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[patient_code] [varchar](512) NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__CB2D0BD0D4E81DC5] PRIMARY KEY CLUSTERED 
(
	[intf_disp_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
';

SET @intfstockdisposed = N'CREATE TABLE [dbo].[intf_stock_disposed](
	[intf_disposed_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[dispose_date] [date] NULL,
	[dispose_reason] [varchar](100) NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[batch_number] [varchar](100) NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__75E5F55FA12EA643] PRIMARY KEY CLUSTERED 
(
	[intf_disposed_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @intfstockissue = N'CREATE TABLE [dbo].[intf_stock_issue](
	[intf_issue_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[issue_number] [varchar](100) NULL,
	[requisition_number] [varchar](100) NULL,
	[issue_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__E10842614464DBC2] PRIMARY KEY CLUSTERED 
(
	[intf_issue_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
';

SET @intfstockrequisition = N'CREATE TABLE [dbo].[intf_stock_requisition](
	[intf_req_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[requisition_number] [varchar](100) NULL,
	[requisition_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[sync_status] [int] NULL,
	[available_qty] [int] NULL,
	[requisition_item_id] [int] NULL,
 CONSTRAINT [PK__intf_sto__7593C88E288F1F2C] PRIMARY KEY CLUSTERED 
(
	[intf_req_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
';

SET @intfstockreturn = N'CREATE TABLE [dbo].[intf_stock_return](
	[intf_return_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[return_number] [varchar](100) NULL,
	[return_date] [date] NULL,
	[intf_product_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL,
 CONSTRAINT [PK__intf_sto__CA3C61F1FE01298C] PRIMARY KEY CLUSTERED 
(
	[intf_return_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @intfstorestock = N'CREATE TABLE [dbo].[intf_store_stock](
	[intf_stock_id] [bigint] IDENTITY(1,1) NOT NULL,
	[intf_facility_code] [varchar](100) NULL,
	[timestamp] [datetime] NULL,
	[intf_product_code] [varchar](100) NULL,
	[intf_unit_code] [varchar](100) NULL,
	[batch_number] [varchar](100) NULL,
	[quantity] [real] NULL,
	[expiry_date] [date] NULL,
	[sync_status] [int] NULL CONSTRAINT [DF__intf_stor__sync___656C112C]  DEFAULT ((0)),
 CONSTRAINT [PK__intf_sto__19738DA9DADB7BCB] PRIMARY KEY CLUSTERED 
(
	[intf_stock_id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]';

SET @altervar1 = N'ALTER TABLE [dbo].[intf_facility_order] ADD  DEFAULT ((0)) FOR [sync_status]'
SET @altervar2 = N'IF OBJECT_ID(''DF__intf_good__sync___239E4DCF'') IS NULL BEGIN ALTER TABLE [dbo].[intf_goods_received] ADD  CONSTRAINT [DF__intf_good__sync___239E4DCF]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar3 = N'IF OBJECT_ID(''DF__intf_pati__sync___4CA06362'') IS NULL BEGIN ALTER TABLE [dbo].[intf_patient_visit] ADD  CONSTRAINT [DF__intf_pati__sync___4CA06362]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar4 = N'IF OBJECT_ID(''DF__intf_phar__sync___4F7CD00D'') IS NULL BEGIN ALTER TABLE [dbo].[intf_pharmacy_stock] ADD  CONSTRAINT [DF__intf_phar__sync___4F7CD00D]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar5 = N'IF OBJECT_ID(''DF__intf_stoc__sync___52593CB8'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_adjustment] ADD  CONSTRAINT [DF__intf_stoc__sync___52593CB8]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar6 = N'IF OBJECT_ID(''DF__intf_stoc__sync___5535A963'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_dispensed] ADD  CONSTRAINT [DF__intf_stoc__sync___5535A963]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar7 = N'IF OBJECT_ID(''DF__intf_stoc__sync___59063A47'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_disposed] ADD  CONSTRAINT [DF__intf_stoc__sync___59063A47]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar8 = N'IF OBJECT_ID(''DF__intf_stoc__sync___5BE2A6F2'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_issue] ADD  CONSTRAINT [DF__intf_stoc__sync___5BE2A6F2]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar9 = N'IF OBJECT_ID(''DF__intf_stoc__sync___5FB337D6'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_requisition] ADD  CONSTRAINT [DF__intf_stoc__sync___5FB337D6]  DEFAULT ((0)) FOR [sync_status] END';
SET @altervar0 = N'IF OBJECT_ID(''DF__intf_stoc__sync___628FA481'') IS NULL BEGIN ALTER TABLE [dbo].[intf_stock_return] ADD  CONSTRAINT [DF__intf_stoc__sync___628FA481]  DEFAULT ((0)) FOR [sync_status] END';

  IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_conn_status') AND type in (N'U'))
	BEGIN
		EXEC(@intfconnstatus);
	END
  ELSE
	BEGIN
		PRINT('intf_conn_status Exists')
	END

   IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_facility_order') AND type in (N'U'))
	BEGIN
		EXEC(@intffacilityorder);
		EXEC(@altervar1);
	END
  ELSE
	BEGIN
		PRINT('intf_facility_order Exists')
	END
	
	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_goods_received') AND type in (N'U'))
	BEGIN
		EXEC(@intfgoodsreceived);
	    EXEC(@altervar2);
	END
  ELSE
	BEGIN
		PRINT('intf_goods_received Exists')
	END

 	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_patient_visit') AND type in (N'U'))
	BEGIN
		EXEC(@intfpatientvisit);
		EXEC(@altervar3);
	END
  ELSE
	BEGIN
		PRINT('intf_patient_visit Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_pharmacy_stock') AND type in (N'U'))
	BEGIN
		EXEC(@intfpharmacystock);
		EXEC(@altervar4);
	END
  ELSE
	BEGIN
		PRINT('intf_pharmacy_stock Exists')
	END
  
   	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_adjustment') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockadjustment);
		EXEC(@altervar5);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_adjustment Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_dispensed') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockdispensed);
		EXEC(@altervar6);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_dispensed Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_disposed') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockdisposed);
		EXEC(@altervar7);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_disposed Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_issue') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockissue);
		EXEC(@altervar8);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_issue Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_requisition') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockrequisition);
		EXEC(@altervar9);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_requisition Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_stock_return') AND type in (N'U'))
	BEGIN
		EXEC(@intfstockreturn);
		EXEC(@altervar0);
	END
  ELSE
	BEGIN
		PRINT('intf_stock_return Exists')
	END

	IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'intf_store_stock') AND type in (N'U'))
	BEGIN
		EXEC(@intfstorestock);
	END
  ELSE
	BEGIN
		PRINT('intf_store_stock Exists')
	END

  RETURN 0;
END";
    }
}
