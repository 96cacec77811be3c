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
  testo text, id_medico integer, riferimento text, id_accertamento text,
  data_inserimento timestamp not null default now(), data_aggiornamento timestamp not null default now(),
  nome_file text, full_path_name text, nome_directory text, annotazione text);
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
-- the attachments index the project's SQL reads, kept in step with allegati by a trigger
create table if not exists cart_immagini (codice text, userid text, rowid text);
create or replace function allegati_cart_immagini() returns trigger language plpgsql as $$
begin
  if tg_op in ('DELETE', 'UPDATE') then
    delete from cart_immagini c where c.codice = old.id_paziente and c.rowid = old.id
      and not exists (select 1 from allegati a where a.id_paziente = old.id_paziente and a.id = old.id);
  end if;
  if tg_op in ('INSERT', 'UPDATE') then
    insert into cart_immagini (codice, userid, rowid) select new.id_paziente, new.id_medico::text, new.id
      where not exists (select 1 from cart_immagini c where c.codice = new.id_paziente and c.rowid = new.id
                        and c.userid is not distinct from new.id_medico::text);
  end if;
  return null;
end $$;
drop trigger if exists allegati_cart_immagini on allegati;
create trigger allegati_cart_immagini after insert or update or delete on allegati
  for each row execute function allegati_cart_immagini();
-- regional attributes (risk categories, kit codes, product attributes), virtual fields, authorisations
create table if not exists tbl_attributi (
  oid text, tabella text, attributo text, regione text, codice text, valore text, descrizione text);
create table if not exists cart_virtual (virtual_id text, virtual_sub_id text, item_id text, valore text);
create table if not exists public.autorizzazioni (tipo text, codice text, userid text, attivata text);
-- App.Vaccination.Export: risk categories, vaccine codings, associated vaccines, diagnosis codes
create table if not exists cat_rischio (
  codice text, sentinella text, codcodifa text, nome text, descrizione text);
create table if not exists codifica (
  codcodifa text, codice text, nome text, indfar text);
create table if not exists vaccino_ass (
  codice text, descrizione text, codcodifa text, nome text);
create table if not exists vaccin1 (
  id text, codice text);
-- exams and stored service credentials
create table if not exists accertamenti (
  id serial primary key, id_paziente integer not null, codice_accertamento text, data_registrazione timestamp,
  codice_mw_risultato_fuori_norma text, valore_normale text);
create table if not exists credenziali (
  servizio text not null, id_utente text not null, username text, password text, pincode text,
  bloccata boolean not null default false);
-- App.Immunization: the host's patient list, work-area notes, dose codes and code tables
create or replace view lg_pazienti as select id as mw_id_paz from pazienti;
create table if not exists connettore_area_lavoro (mwidnotepaziente integer, mwtiponota text, mwidarealavoro integer);
create table if not exists immunizations (internal_id text, codice_ts text);
create table if not exists vaccini_codifa (codice text, codice2 text, categoria text);
create table if not exists vaccini_tel (codice text, codice2 text);
create table if not exists via_somministrazione (vaccino text, via_di_somministrazione text);
create table if not exists beans_categorie_rischio_patologie (codice_cat_rischio text, patologia text);
create table if not exists sys_classifications (code_system text, codice text, description text);
-- Immunization.Extraction: the code tables of its plain SQL
create table if not exists tcodifavaccini (id integer, codice text);
create table if not exists tcheckcodifafarmaci (codicefarmaco text, codiceaic text, nomear text);
create table if not exists c_modalivaccini (codicerischio text, nmodalemw text, nmodalear text);
create table if not exists tluogomw (modulo text, codice text, nluogo text);
create table if not exists t_h (categoriarischio text, ncategoriarischio text);
create table if not exists t_n (categoriarischio text, ncategoriarischio text);
-- the vaccination COM server's products
create table if not exists mn_v_prodotti (codice_prodotto text, descr_alter text, codice_atc text);
-- MilleExtraction.ResultSender: the patients listed for the booking service
create table if not exists vaccinati (id integer, mw_data_invio_app text, asl text);
