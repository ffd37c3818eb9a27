-- Mapping tables and the two stored procedures that IdmManager runs. Re-runnable.
CREATE TABLE IF NOT EXISTS IDMAttributeMapping (
  Session VARCHAR(50) NOT NULL,
  DealerCode VARCHAR(50) NOT NULL,
  Product VARCHAR(50) NOT NULL,
  AttributeType VARCHAR(100) NOT NULL,
  AttributeValue VARCHAR(400) NULL
);

CREATE TABLE IF NOT EXISTS IDMSearchQueryMapping (
  SearchBy VARCHAR(50) NOT NULL,
  Session VARCHAR(50) NOT NULL,
  DealerCode VARCHAR(50) NOT NULL,
  Product VARCHAR(50) NOT NULL,
  AttributeType VARCHAR(100) NOT NULL,
  Operator VARCHAR(10) NOT NULL,
  AttributeValue VARCHAR(400) NULL,
  LogicalType VARCHAR(10) NULL
);

CREATE OR REPLACE PROCEDURE usp_GetIDMAttributes(Session VARCHAR(50), DealerCode VARCHAR(50), Product VARCHAR(50))
  SELECT m.AttributeType, m.AttributeValue
  FROM IDMAttributeMapping m
  WHERE m.Session = Session AND m.DealerCode = DealerCode AND m.Product = Product;

CREATE OR REPLACE PROCEDURE usp_GetIDMSearchQuery(SearchBy VARCHAR(50), Session VARCHAR(50), DealerCode VARCHAR(50), Product VARCHAR(50))
  SELECT m.AttributeType, m.Operator, m.AttributeValue, m.LogicalType
  FROM IDMSearchQueryMapping m
  WHERE m.SearchBy = SearchBy AND m.Session = Session AND m.DealerCode = DealerCode AND m.Product = Product;
