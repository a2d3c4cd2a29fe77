-- Main database behind DSN BriveNex: buildings, meetings, owners, units and attendance.
CREATE DATABASE IF NOT EXISTS brivenex;
USE brivenex;

CREATE TABLE IF NOT EXISTS TCondominio (
    CodCondominio VARCHAR(20) NOT NULL PRIMARY KEY,
    Nome VARCHAR(100) NOT NULL,
    NContribuinte VARCHAR(20) NOT NULL
);

CREATE TABLE IF NOT EXISTS TAssembleia (
    CodAssembleia INT NOT NULL PRIMARY KEY,
    CodCondominio VARCHAR(20) NOT NULL,
    Data DATE NOT NULL,
    Hora VARCHAR(5) NOT NULL,
    DataAlter DATE NOT NULL,
    HoraAlter VARCHAR(5) NOT NULL,
    Assunto VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS TPagador (
    CodPagador VARCHAR(20) NOT NULL PRIMARY KEY,
    Nome VARCHAR(100) NOT NULL,
    Conjuge VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS TFraccao (
    CodFraccao VARCHAR(20) NOT NULL,
    CodCondominio VARCHAR(20) NOT NULL,
    Nome VARCHAR(100) NOT NULL,
    CodProprietario VARCHAR(20) NOT NULL,
    NVotos INT NOT NULL,
    Permilagem DOUBLE NOT NULL,
    PRIMARY KEY (CodCondominio, CodFraccao)
);

CREATE TABLE IF NOT EXISTS TPresenca (
    CodAssembleia INT NOT NULL,
    CodFraccao VARCHAR(20) NOT NULL,
    PRIMARY KEY (CodAssembleia, CodFraccao)
);
