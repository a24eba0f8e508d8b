-- Schema, procedures and sample data of FECodigoBarra, in MariaDB's dialect: mariadb < db/FECodigoBarra.sql
DROP DATABASE IF EXISTS FECodigoBarra;
CREATE DATABASE FECodigoBarra;
USE FECodigoBarra;

CREATE USER IF NOT EXISTS 'dbuser'@'127.0.0.1' IDENTIFIED BY '<DB_PASSWORD>';
GRANT EXECUTE ON FECodigoBarra.* TO 'dbuser'@'127.0.0.1';

-- The header fields, by the names GeneraTextoPlano gives them; the amount in words (its c9) is
-- not stored: the program passes it.
CREATE TABLE DocumentoVenta (
  CodigoDocumento VARCHAR(20) PRIMARY KEY,
  c1 VARCHAR(100), c2 VARCHAR(100), c3 VARCHAR(100), c4 VARCHAR(100), c5 VARCHAR(100),
  c6 VARCHAR(100), c7 VARCHAR(100), c8 VARCHAR(100), c10 VARCHAR(100), c11 VARCHAR(100),
  ti1 VARCHAR(100), ti2 VARCHAR(100)
);

CREATE TABLE DocumentoVentaDetalle (
  CodigoDocumento VARCHAR(20),
  Item INT,
  Codigo VARCHAR(30),
  SubTotal DECIMAL(12, 2),
  Impuesto DECIMAL(12, 2),
  PRIMARY KEY (CodigoDocumento, Item)
);

CREATE TABLE DocumentoImagenBarra (
  CodigoDocumento VARCHAR(20) PRIMARY KEY,
  Imagen LONGBLOB
);
-- The tests read the stored images back and clear them.
GRANT SELECT, DELETE ON FECodigoBarra.DocumentoImagenBarra TO 'dbuser'@'127.0.0.1';

DELIMITER //
-- 13 columns for a document whose code starts with "N", 12 for the others.
CREATE PROCEDURE USP_FactDocumentoVentaTXT(CodigoDocumento VARCHAR(20), ImporteLetra VARCHAR(205))
BEGIN
  IF CodigoDocumento LIKE 'N%' THEN
    SELECT d.c1, d.c2, d.c3, d.c4, d.c5, d.c6, d.c7, d.c8, ImporteLetra, d.c10, d.c11, d.ti1, d.ti2
    FROM DocumentoVenta d WHERE d.CodigoDocumento = CodigoDocumento;
  ELSE
    SELECT d.c1, d.c2, d.c3, d.c4, d.c5, d.c6, d.c7, d.c8, ImporteLetra, d.c10, d.c11, d.ti1
    FROM DocumentoVenta d WHERE d.CodigoDocumento = CodigoDocumento;
  END IF;
END//

CREATE PROCEDURE USP_FactDocumentoVentaDetalleTXT(CodigoDocumento VARCHAR(20))
BEGIN
  SELECT d.Codigo, d.SubTotal, d.Impuesto FROM DocumentoVentaDetalle d
  WHERE d.CodigoDocumento = CodigoDocumento ORDER BY d.Item;
END//

CREATE PROCEDURE USP_FactImagenBarra(CodigoDocumento VARCHAR(20), Imagen LONGBLOB)
BEGIN
  REPLACE INTO DocumentoImagenBarra VALUES (CodigoDocumento, Imagen);
END//
DELIMITER ;

INSERT INTO DocumentoVenta VALUES
  ('N00011000000018', '20512345678', '07', 'N001', '00000018', '11.67', '76.50', '2026-12-13',
   'F001-0123', '6', '0', '20100070970', '01'),
  ('F001-00000123', '20512345678', '01', 'F001', '00000123', '15.25', '100.00', '2026-12-10',
   '6', '20100070970', '0', '0', NULL);

INSERT INTO DocumentoVentaDetalle VALUES
  ('N00011000000018', 1, 'P001', 64.83, 11.67),
  ('N00011000000018', 2, 'P002', 0.00, 0.00),
  ('F001-00000123', 1, 'P001', 84.75, 15.25),
  ('F001-00000123', 2, 'S010', 15.00, 0.00);
