-- Sessions are written by the other programs of the cluster; this library only reads them.
CREATE TABLE IF NOT EXISTS session (id uuid PRIMARY KEY, userid uuid);
