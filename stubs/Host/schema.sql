-- Host database of the stand-in (stubs/Host): the tables the host's adapters and the project's SQL read.
create table if not exists utenti (
  id serial primary key, username text, password text, nome text, cognome text,
  codice_fiscale text, codice_asl text, codice_regionale text);
create table if not exists pazienti (
  id serial primary key, cognome text, nome text, codice_fiscale text, sesso char(1),
  data_nascita date, cellulare text, email text, telefono text, tipo_convenzione char(1) default 'I',
  id_medico integer);
create table if not exists allegati (
  id_paziente text not null, id text not null, pagina integer not null default 0, tipo integer not null,
  testo text, id_medico text, riferimento text, id_accertamento text,
  data_inserimento timestamp not null default now(), data_aggiornamento timestamp not null default now());
create table if not exists sync_utenti (id_utente text primary key, abilitato boolean not null default true);
create table if not exists sync_queue (id serial primary key, id_utente text not null, richiesta timestamp not null default now());
create schema if not exists dbo;
create table if not exists dbo.allegato (id_paziente text, id_medico text, tipo_allegato text);
create table if not exists vaccini (
  id serial primary key, id_paziente integer not null, id_medico integer, id_medico_responsabile integer,
  codice_vaccino text, nome text, descrizione text, lotto text, lotto_scadenza date, data_scadenza date,
  data_esecuzione timestamp, id_dose text, id_vaccino_codifa text, codice_codifa text, codice_cat_rischio text,
  fornito_da_asl boolean, sito_inoculo text, via_somministrazione text, campagna_vaccinale text,
  percorso_vaccinale text, motivi text[], codice_pip text, codice_istat_luogo text, codice_distretto_luogo text,
  oscurato boolean, luogo integer, id_esterno text, pregresso_covid text, tampone_covid text, gravidanza text);
-- issue 9 (App.Vaccination.Export): risk categories, vaccine codings, associated vaccines and the
-- doses' diagnosis codes, with the columns the window's SQL reads.
create table if not exists cat_rischio (
  codice text, sentinella text, codcodifa text, nome text, descrizione text);
create table if not exists codifica (
  codcodifa text, codice text, nome text, indfar text);
create table if not exists vaccino_ass (
  codice text, descrizione text, codcodifa text, nome text);
create table if not exists vaccin1 (
  id text, codice text);
create table if not exists accertamenti (
  id serial primary key, id_paziente integer not null, codice_accertamento text, data_registrazione timestamp,
  codice_mw_risultato_fuori_norma text, valore_normale text);
create table if not exists credenziali (
  servizio text not null, id_utente text not null, username text, password text, pincode text,
  bloccata boolean not null default false);
alter table allegati alter column id_medico type integer using id_medico::text::integer;
alter table allegati add column if not exists nome_file text;
alter table allegati add column if not exists full_path_name text;
alter table allegati add column if not exists nome_directory text;
alter table allegati add column if not exists annotazione text;
-- issue 11 (rapid antigen tests, Campania): patients with rapid-test entries (rowid 'covid19') and the kit codes.
create table if not exists cart_immagini (codice text, userid text, rowid text);
alter table cart_immagini add column if not exists codice text;
alter table cart_immagini add column if not exists userid text;
alter table cart_immagini add column if not exists rowid text;
create table if not exists tbl_attributi (oid text, tabella text, attributo text, regione text, valore text);
alter table tbl_attributi add column if not exists oid text;
alter table tbl_attributi add column if not exists tabella text;
alter table tbl_attributi add column if not exists attributo text;
alter table tbl_attributi add column if not exists regione text;
alter table tbl_attributi add column if not exists valore text;
