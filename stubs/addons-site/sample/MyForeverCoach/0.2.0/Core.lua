MyForeverCoachDB = MyForeverCoachDB or {}
-- 0.2.0
