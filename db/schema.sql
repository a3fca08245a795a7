-- AccessTrack database for MariaDB: the tables and lookup rows that the manager reads and writes.
-- Loaded by .ci/run, the start command and the tests (it drops and recreates every table).

-- == part 1: devices, doors, gates, zones, parking, command queue, parameters, audit ==
-- == end of part 1 ==

-- == part 2: people, cards, schedules, holidays, groups, accounts ==
-- == end of part 2 ==

-- == part 3: movements, movement lookups, parking sensors ==
-- == end of part 3 ==
