MyForeverCoachDB = MyForeverCoachDB or {}
-- 0.2.1: zone detail
