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
