-- Internal database behind DSN Sollatia_Internal: the votes cast on each agenda item and the units
-- marked absent from a meeting.
CREATE DATABASE IF NOT EXISTS sollatia_internal;
USE sollatia_internal;

CREATE TABLE IF NOT EXISTS votacao (
    codCondominio VARCHAR(20) NOT NULL,
    codAssembleia VARCHAR(20) NOT NULL,
    pontoTrabalho INT NOT NULL,
    codFraccao VARCHAR(20) NOT NULL,
    tipoVoto INT NOT NULL,
    nome VARCHAR(100) NOT NULL,
    nvotos INT NOT NULL,
    permilagem DOUBLE NOT NULL
);

CREATE TABLE IF NOT EXISTS ausencia (
    codcondominio VARCHAR(20) NOT NULL,
    codassembleia VARCHAR(20) NOT NULL,
    codfraccao VARCHAR(20) NOT NULL
);
