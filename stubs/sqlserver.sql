-- Part of the SQL Server stand-in: the T-SQL functions, operators and collation that the given
-- SQL uses and PostgreSQL lacks. DB.Translate quotes the bare first argument of dateadd, datediff
-- and convert before a command is sent.
create collation if not exists chinese_taiwan_stroke_cs_as from "C";

create or replace function isnull(anycompatible, anycompatible) returns anycompatible
    language sql immutable as 'select coalesce($1, $2)';
create or replace function isnull(text, text) returns text
    language sql immutable as 'select coalesce($1, $2)';
-- text with int: SQL Server converts the text to int, '' giving 0.
create or replace function isnull(text, integer) returns integer
    language sql immutable as $$select case when $1 is null then $2 else coalesce(nullif(btrim($1), ''), '0')::integer end$$;

create or replace function getdate() returns timestamp
    language sql stable as 'select localtimestamp';

create or replace function dateadd(text, integer, timestamp) returns timestamp
    language sql immutable as $$select $3 + ($2 || ' ' || $1)::interval$$;
create or replace function dateadd(text, integer, text) returns timestamp
    language sql stable as 'select dateadd($1, $2, $3::timestamp)';

-- Boundaries crossed, as SQL Server counts them (the unit used here is minute).
create or replace function datediff(text, timestamp, timestamp) returns integer
    language sql immutable as $$select (extract(epoch from date_trunc($1, $3) - date_trunc($1, $2)) / 60)::integer$$;

-- convert(date, x, style): the date, read back as text the way SQL Server's implicit conversion gives it.
create or replace function convert(text, timestamp, integer) returns text
    language sql immutable as $$select to_char($2, 'YYYY-MM-DD')$$;

-- + between strings.
do $$ begin
    create operator + (leftarg = text, rightarg = text, function = textcat);
exception when duplicate_function then null; end $$;

-- A datetime compared with an int: the int counts days from 1900-01-01.
create or replace function datetime_eq_int(timestamp, integer) returns boolean
    language sql immutable as $$select $1 = timestamp '1900-01-01' + $2 * interval '1 day'$$;
do $$ begin
    create operator = (leftarg = timestamp, rightarg = integer, function = datetime_eq_int);
exception when duplicate_function then null; end $$;
